// Stand-in for the maker's CommonLibrary (not to be had): success/failure results and their chain.
using System;
using System.Linq;

namespace CommonLibrary.Exceptions
{
    public class Result
    {
        public bool IsSuccess { get; }

        public bool IsFailure => !IsSuccess;

        public string Error { get; }

        protected Result(bool isSuccess, string error)
        {
            IsSuccess = isSuccess;
            Error = error;
        }

        public static Result Ok() => new Result(true, null);

        public static Result<T> Ok<T>(T value) => new Result<T>(value, true, null);

        public static Result Fail(string error) => new Result(false, error);

        public static Result<T> Fail<T>(string error) => new Result<T>(default(T), false, error);

        /// <summary>
        /// Fails when any of the results fails, with all their errors joined by new lines.
        /// </summary>
        public static Result Combine(params Result[] results)
        {
            var errors = results.Where(r => r.IsFailure).Select(r => r.Error).ToArray();
            return errors.Length == 0 ? Ok() : Fail(string.Join(Environment.NewLine, errors));
        }
    }

    public class Result<T> : Result
    {
        public T Value { get; }

        protected internal Result(T value, bool isSuccess, string error)
            : base(isSuccess, error)
        {
            Value = value;
        }
    }

    /// <summary>
    /// Each step runs only while the chain succeeds; a failure is handed on unchanged. OnBoth always runs.
    /// </summary>
    public static class ResultExtensions
    {
        public static Result Ensure(this Result result, Func<bool> predicate, string error)
        {
            if (result.IsFailure)
                return result;
            return predicate() ? result : Result.Fail(error);
        }

        public static Result OnSuccess(this Result result, Func<Result> next)
        {
            return result.IsFailure ? result : next();
        }

        public static Result<T> OnSuccess<T>(this Result result, Func<Result<T>> next)
        {
            return result.IsFailure ? Result.Fail<T>(result.Error) : next();
        }

        public static Result OnSuccess(this Result result, Action action)
        {
            if (result.IsSuccess)
                action();
            return result;
        }

        public static Result OnSuccess<T>(this Result<T> result, Func<T, Result> next)
        {
            return result.IsFailure ? result : next(result.Value);
        }

        public static Result<T> OnSuccess<T>(this Result<T> result, Action<T> action)
        {
            if (result.IsSuccess)
                action(result.Value);
            return result;
        }

        public static Result<T> OnFailure<T>(this Result<T> result, Action<string> action)
        {
            if (result.IsFailure)
                action(result.Error);
            return result;
        }

        public static Result OnBoth(this Result result, Action action)
        {
            action();
            return result;
        }
    }
}
