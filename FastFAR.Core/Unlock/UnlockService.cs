/*
 * Keeps track of which product groups are unlocked, using an encoded unlock string called
 * confetti. The constructor loads the stored string, decodes it from hex and then with
 * LoTransform, and parses it into a ProductsList held in memory. User and IsGroupUnlocked read
 * only that in-memory list. New confetti arrives either pasted inside a block of text marked by
 * CONFETTI on each side, or downloaded for the registered email. In both cases the list is
 * replaced and the still-encoded string is saved. Relock saves an empty string and clears the
 * list.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using CommonLibrary.Formatters;
using CommonLibrary.Extensions;
using FastFAR.Core.Utility;
using System.Net;

namespace FastFAR.Core.Unlock
{
    public class UnlockService: IUnlockService
    {
        private IConfettiRepository confettiRepository;
        private ProductsList products;

        private Regex rxConfetti;
        private Regex rxWhiteSpace;

        public UnlockService(IConfettiRepository confettiRepository)
        {
            this.confettiRepository = confettiRepository;

            // Matches a CONFETTI marker, which may be wrapped in HTML-escaped angle brackets, then
            // a run of hex digits that may contain whitespace, captured as "confetti", then a
            // closing CONFETTI marker.
            rxConfetti = new Regex(@"((&lt;)*(\W*)CONFETTI(\W*)(&gt;)*[^A-Fa-f0-9]*)(?<confetti>([A-Fa-f0-9]+(\s*))+)([^A-Fa-f0-9]*(&lt;)*(\W*)CONFETTI(\W*)(gt;)*)",
                RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant);
            rxWhiteSpace = new Regex(@"\s",
                RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant);

            // Decoding runs once here, so the stored confetti is parsed before any query is
            // answered.
            string confetti = DecodeConfetti(confettiRepository.Load());
            this.products = ProductsList.FromConfetti(confetti);
        }

        /// <summary>
        /// A new UnlockUser is built from the current list on every read, so it reflects the latest
        /// update or Relock.
        /// </summary>
        public UnlockUser User
        {
            get
            {
                return UnlockUser.FromProductList(products);
            }
        }

        public bool IsGroupUnlocked(string groupAbbreviation)
        {
            // Product names are trimmed and uppercased before comparison, but the argument is not.
            // For example, a stored " far " matches "FAR" but not "far".
            return this.GetProductNames().Any(x => x == groupAbbreviation);
        }

        public bool IsValidConfetti(string confetti)
        {
            return !String.IsNullOrWhiteSpace(confetti) && rxConfetti.IsMatch(confetti);
        }

        /// <summary>
        /// Text that does not match the pattern is ignored and leaves the current products
        /// unchanged.
        /// </summary>
        public void ProcessConfetti(string confettiContainer)
        {
            if (IsValidConfetti(confettiContainer))
            {
                var confetti = ExtractConfetti(confettiContainer);
                this.UpdateProductsAndSaveConfetti(confetti);
            }
        }

        public async Task UpdateConfettiFromServerAsync()
        {
            try
            {
                // With no registered email, no request is made.
                if (String.IsNullOrWhiteSpace(this.User?.Email))
                {
                    return;
                }

                // Retrieve confetti from server
                var url = $"{Constants.ConfettiUrl}?ud={this.User.Email.EncryptByCharCode()}";
                // The server's reply is trimmed and passed on as confetti that is already encoded.
                // Any exception on the way, such as a network error, is swallowed and leaves the
                // state unchanged.
                string confetti = (await new WebClient().DownloadStringTaskAsync(new Uri(url))).Trim();

                this.UpdateProductsAndSaveConfetti(confetti);
            }
            catch
            {
            }
        }

        public void Relock()
        {
            // Both the stored confetti and the in-memory list are emptied, so every group reads as
            // locked until new confetti arrives.
            this.confettiRepository.Save(string.Empty);

            this.products.Clear();
        }

        private string ExtractConfetti(string confettiContainer)
        {
            var match = rxConfetti.Match(confettiContainer);
            if (match != null && !String.IsNullOrWhiteSpace(match.Value))
            {
                // Whitespace inside the captured hex is removed, so a code split across lines or
                // spaced out still decodes. For example, "AB 12\nCD" becomes "AB12CD".
                return rxWhiteSpace.Replace(match.Groups["confetti"].Value, String.Empty);
            }
            return String.Empty;
        }

        private string DecodeConfetti(string confetti)
        {
            return confetti
                .FromHex()
                .LoTransform("CONFETTI_KEY_PLACEHOLDER");
        }

        private void UpdateProductsAndSaveConfetti(string confetti)
        {
            // Empty confetti keeps the previous products and the stored value.
            if (!String.IsNullOrEmpty(confetti))
            {
                // Update in-memory products
                this.products = ProductsList.FromConfetti(DecodeConfetti(confetti));

                // Save confetti to persistence
                this.confettiRepository.Save(confetti);
            }
        }

        private string[] GetProductNames()
        {
            // Entries without a PRODUCT key are skipped.
            return this.products.Items.Where(x => x.ContainsKey("PRODUCT"))
                .Select(x => x["PRODUCT"].Trim().ToUpperInvariant())
                .ToArray();
        }
    }
}
