/*
 * Checks that a database file exists, can be registered under the "VALIDATOR" context, and answers
 * a count query on each required table, returning a Result instead of throwing. UserDbValidator
 * supplies its three required tables and turns any exception that escapes Validate into a failed
 * Result.
 */
using System;
using System.Collections.Generic;
using CommonLibrary.Exceptions;
using CommonLibrary.FileSystem;
using FastFAR.Core.Contracts.Persistence;

namespace FastFAR.Core.Persistence.Validation
{
    public class DBValidator
    {
        protected IEnumerable<string> tablesToBePresent;
        private IDSPersistence persistence;

        protected DBValidator(IDSPersistence persistence, IEnumerable<string> tablesToBePresent)
        {
            this.persistence = persistence;
            this.tablesToBePresent = tablesToBePresent;
        }

        protected Result Validate(string fileFullPath)
        {
            if (!DSFile.Exists(fileFullPath))
                return Result.Fail("Database file doesn't exist");

            try
            {
                // Overwrites any earlier "VALIDATOR" registration. With DSPersistence this only
                // records the path, so the file is first opened by the count queries.
                persistence.SetDB(fileFullPath, "VALIDATOR");
            }
            catch (Exception ex)
            {
                return Result.Fail("Failed opening database file: " + ex.Message);
            }

            if (tablesToBePresent != null)
            {
                // Stops at the first table that fails; blank names are skipped, and a null list
                // checks no tables.
                foreach (var tableName in tablesToBePresent)
                {
                    if (string.IsNullOrWhiteSpace(tableName))
                        continue;

                    try
                    {
                        // The table name is joined into the SQL text. A missing table throws, and
                        // through DSPersistence's policy the exception arrives only after its
                        // retries.
                        var result = persistence.Context["VALIDATOR"].RunQuery("SELECT count(*) FROM " + tableName);
                        if (result == null)
                            return Result.Fail("Failed counting records in table " + tableName);
                    }
                    catch (Exception ex)
                    {
                        return Result.Fail("Failed accessing table " + tableName + ": " + ex.Message);
                    }
                }
            }

            return Result.Ok();
        }
    }

    public class UserDbValidator : DBValidator
    {
        public UserDbValidator(IDSPersistence persistence)
            : base(persistence, new[] { "BOOKMARK", "SESSION", "SETTING" })
        {
        }

        public Result ValidateDb(string fileFullPath)
        {
            try
            {
                return Validate(fileFullPath);
            }
            catch (Exception ex)
            {
                return Result.Fail("Database validation failed: " + ex.Message);
            }
        }
    }
}
