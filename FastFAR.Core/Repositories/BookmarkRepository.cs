/*
 * Keeps section bookmarks in the BOOKMARK table of the USER context, using the description text as
 * the key. Toggling first checks whether that description is already stored, then deletes or
 * inserts the row and records the time on session 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FastFAR.Core.Classes;
using SQLite;
using FastFAR.Core.Contracts.Persistence;

namespace FastFAR.Core.Repositories
{
    public class BookmarkRepository
    {
        private readonly IDSPersistence persistence;

        public BookmarkRepository(IDSPersistence persistence)
        {
            this.persistence = persistence;
        }

        /// <summary>
        /// Any count above zero counts as bookmarked, so duplicate rows with one description still
        /// read as a single bookmark.
        /// </summary>
        public bool IsSectionBookmarked(string description)
        {
            return persistence.Context["USER"].GetScalar<int>("SELECT COUNT(ID) FROM BOOKMARK WHERE DESCRIPTION = ?", description) > 0;
        }

        public bool ToggleBookmark(string title, string description)
        {
            var bookmarked = IsSectionBookmarked(description);
            // The delete matches on description alone, so it removes every row with that
            // description.
            if (bookmarked)
                persistence.Context["USER"].ExecuteNonQuery("DELETE FROM BOOKMARK WHERE DESCRIPTION = ?", description);
            else
                persistence.Context["USER"].ExecuteNonQuery("INSERT INTO BOOKMARK (TITLE, DESCRIPTION, SESSIONID) VALUES(?,?,0)", title, description);

            // Session 0's timestamp is updated on every toggle, whether the bookmark was added or
            // removed.
            persistence.Context["USER"].ExecuteNonQuery("INSERT OR REPLACE INTO SESSION (ID,TIMESTAMP) VALUES (0,?)", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
            // Returns true when the bookmark was added.
            return !bookmarked;
        }

        public IEnumerable<Bookmark> GetBookmarks()
        {
            // ToArray runs the query once here, so enumerating the result again does not query
            // again.
            return persistence.Context["USER"]
                .RunQuery("SELECT * FROM BOOKMARK")
                .Select(b => new Bookmark { Name = b["TITLE"].ToString(), Description = b["DESCRIPTION"].ToString() })
                .ToArray();
        }
    }
}
