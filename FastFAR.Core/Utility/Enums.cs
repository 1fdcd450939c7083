/*
 * Shared enums for search and content variants, document types, cloud actions, content-path
 * levels, settings and statuses.
 */
namespace FastFAR.Core.Utility
{
    /// <summary>
    /// SearchVariant adds All in front, so its numbers run one above ContentVariant's: FAR is 1
    /// here and 0 there.
    /// </summary>
    public enum SearchVariant
    {
        All, FAR, DEF, AL, AC, AD, TSO
    }

    public enum ContentVariant
    {
        FAR, DEF, AL, AC, AD, TSO
    }

    public enum ContentType
    {
        Html,
        Documents,
        View
    }

    public enum DocumentType
    {
        All, AviationLibrary, AC, AD, TSO
    }

    public enum CloudAction
    {
        Sync,
        CopyToCloud,
        List,
        Delete,
        GetUserInfo,
        CheckUserInfo,
        VerifyAccount,
        Rename,
        Telemetry,
        SaveSettings
    }

    public enum FARContentPath
    {
        /// <summary>
        /// Path-level enums start at 1, so Root is 1 and each deeper level counts up; for example,
        /// Section is 4.
        /// </summary>
        Root = 1, Chapter, Part, Section
    }

    public enum ALContentPath
    {
        Root = 1, Chapter
    }

    public enum PCGContentPath
    {
        Root = 1, Letter, Term
    }

    public enum DEFContentPath
    {
        Root = 1, Source, Letter, Term
    }

    public enum AIMContentPath
    {
        Root = 1, Contents, Section, SubSection
    }

    /// <summary>
    /// UserSettingRepository stores AutoUpdate and DocumentViewVariant as ints, so reordering their
    /// members changes what saved settings mean.
    /// </summary>
    public enum AutoUpdate
    {
        Month, Day
    }

    public enum DocumentViewVariant
    {
        Grid,
        List
    }

    public enum DocumentDownloadStatus
    {
        NotDownloaded,
        Downloaded,
        PartiallyDownloaded
    }

    public enum UpdateStatus
    {
        Working,
        Failed,
        Completed
    }
}
