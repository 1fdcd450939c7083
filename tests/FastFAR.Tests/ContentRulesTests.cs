/*
 * Checks FARContentService.FormatBodyText and ContentService search against the few rows CoreData
 * installs. FormatBodyText indents each paragraph by the kind of its marker and boxes bracketed
 * notes. Search finds sections by body words and by section number, and finds dictionary terms.
 * Each test builds its own CoreData in a using block, so its data folder goes when the test ends.
 */
using System.Linq;
using FastFAR.Core.Services;
using FastFAR.Core.Services.Content;
using FastFAR.Core.Utility;
using Xunit;

namespace FastFAR.Tests
{
    public class ContentRulesTests
    {
        [Fact]
        public void FormatBodyTextIndentsLettersDigitsAndRomanNumerals()
        {
            using (var data = new CoreData())
            {
                var far = new FARContentService(data.Persistence, data.Settings, data.Bookmarks);

                // The markers step through letter (20px), digit (40px) and roman numeral (80px),
                // and "[Reserved]" comes back as "(Reserved)".
                var body = far.FormatBodyText("Intro\n(a) First.\n(1) One.\n(i) Roman one.\n(ii) Roman two.\n(b) [Reserved]");
                Assert.Contains("<p style='margin-left:20px;'>(a)", body);
                Assert.Contains("<p style='margin-left:40px;'>(1)", body);
                Assert.Contains("<p style='margin-left:80px;'>(i)", body);
                Assert.Contains("<p style='margin-left:80px;'>(ii)", body);
                Assert.Contains("<p style='margin-left:20px;'>(b) (Reserved)", body);

                // Without "(ii)", "(i)" is a letter; a body opening with "(a)" leaves letters unindented.
                Assert.Contains("<p style='margin-left:20px;'>(i)", far.FormatBodyText("Intro\n(i) Letter i."));
                // Assert.Contains is case-sensitive, so this check needs the uppercase P tag
                // exactly.
                var opening = far.FormatBodyText("(a) First.\n(b) Second.");
                Assert.StartsWith("<p>(a)", opening);
                Assert.Contains("<P>(b)", opening);

                // Each bracketed note gets a grey box of its own; the text between stays outside.
                var notes = far.FormatBodyText("(a) See [Note one] and then [Note two].");
                // Two notes give two boxes: the first closes before " and then ", and the second
                // opens after it.
                Assert.Contains("[Note one]</div> and then <div", notes);
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task SearchFindsSectionsByBodyAndBySectionNumber_AndDictionaryTerms()
        {
            using (var data = new CoreData())
            {
                // The DocumentService gets its own ALContentService, and the CoreData instance
                // serves as the application data.
                var al = new ALContentService(data.Persistence, data);
                var content = new ContentService(data.Persistence, data, data.DataManager, data.Settings, data.Bookmarks, new DocumentService(data, data.Persistence, al));

                // Only the body of 91.119 holds "altitudes", and the term "Altitude" does not
                // match the plural, so there is one FAR summary with a count of 1.
                var byBody = (await content.GetSearchSummaryAsync("altitudes", SearchVariant.All)).Single();
                Assert.Equal(ContentVariant.FAR, byBody.Variant);
                Assert.Equal(1, byBody.Count);

                Assert.Equal(1, (await content.GetSearchSummaryAsync("FAR 91.103", SearchVariant.All)).Single().Count);
                // "91.1" matches the start of both section numbers, 91.119 and 91.103, so the
                // count is 2. CoreData has no part 135, so that search finds nothing.
                Assert.Equal(2, (await content.GetSearchSummaryAsync("14 CFR § 91.1", SearchVariant.FAR)).Single().Count);
                Assert.Empty(await content.GetSearchSummaryAsync("14 CFR § 135", SearchVariant.All));

                // "altitude" matches the body of 91.119 and the term Altitude, so both summaries
                // come back, FAR first. Restricting to DEF leaves only the term.
                var both = (await content.GetSearchSummaryAsync("altitude", SearchVariant.All)).ToList();
                Assert.Equal(new[] { ContentVariant.FAR, ContentVariant.DEF }, both.Select(s => s.Variant).ToArray());
                Assert.Equal(ContentVariant.DEF, (await content.GetSearchSummaryAsync("altitude", SearchVariant.DEF)).Single().Variant);

                var page = await content.GetSearchContentAsync("91.103", ContentVariant.FAR, 0);
                // The link is built from chapter 1, part 91 and section row 9103 in CoreData. The
                // term link ends with the id 7 from tblTerms.
                Assert.Contains("href='FARTOP/1/91/9103'", page.Content);
                var terms = await content.GetSearchContentAsync("altitude", ContentVariant.DEF, 0);
                Assert.Contains("href='DEFTOP/1/A/7'", terms.Content);

                Assert.Contains("href='FARTOP/1/91/9103'", await content.SearchAsync("91.103"));
            }
        }
    }
}
