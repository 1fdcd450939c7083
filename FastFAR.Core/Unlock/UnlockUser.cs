/*
 * Holds a read-only set of registration details taken from the "USER" entry of a ProductsList, and
 * renders them as an HTML block or as a JSON object. Instances come only from FromProductList,
 * because the constructor is private. Each attribute falls back to an empty string when the entry
 * is missing or blank, or when the lookup throws, so the renderers never see null.
 */
using CommonLibrary;
using CommonLibrary.Exceptions;
using System;
using System.Text;

namespace FastFAR.Core.Unlock
{
    public class UnlockUser
    {
        public string FirstName { get; private set; }

        public string LastName { get; private set; }

        public string FullName
        {
            get
            {
                // The names are joined with a single space, for example "Ann" and "Lee" give "Ann
                // Lee". When both are empty, the result is one space.
                return this.FirstName + " " + this.LastName;
            }
        }

        public string Email { get; private set; }

        public string Phone { get; private set; }

        public string Address { get; private set; }

        public string Company { get; private set; }

        private UnlockUser() { }

        /// <summary>
        /// Lays the values out as a three-row, two-column table: name and email, company and phone,
        /// and address with an empty cell. The values are concatenated into the markup as they are.
        /// </summary>
        public string GetFormatterInfo()
        {
            var sb = new StringBuilder();
            sb.AppendLine("<div class='user-info'>")
                .AppendLine("<div>Registered to:</div>")
                .AppendLine("<table>")
                .AppendLine("<tr>")
                .AppendLine("<td class='user-name left'>" + this.FullName + "</td>")
                .AppendLine("<td class='right'>" + this.Email + "</td>")
                .AppendLine("</tr>")
                .AppendLine("<tr>")
                .AppendLine("<td class='left'>" + this.Company + "</td>")
                .AppendLine("<td class='right'>" + this.Phone + "</td>")
                .AppendLine("</tr>")
                .AppendLine("<tr>")
                .AppendLine("<td class='left'>" + this.Address + "</td>")
                .AppendLine("<td></td>")
                .AppendLine("</tr>")
                .AppendLine("</table>") //end table
                .AppendLine("</div>"); // end user-info

            return sb.ToString();
        }

        public string ToJson()
        {
            // Writes a single object with seven string properties, including the derived fullName.
            var jb = new JsonBuilder();
            jb.WriteObject(j => {
                j.WriteProperty("firstName", this.FirstName)
                 .WriteProperty("lastName", this.LastName)
                 .WriteProperty("fullName", this.FullName)
                 .WriteProperty("email", this.Email)
                 .WriteProperty("phone", this.Phone)
                 .WriteProperty("address", this.Address)
                 .WriteProperty("company", this.Company);
            });
            return jb.ToString();
        }

        public static UnlockUser FromProductList(ProductsList productList)
        {
            // Every property is filled through GetUserAttribute, so none of them is null.
            return new UnlockUser()
            {
                FirstName = GetUserAttribute(productList, "FirstName"),
                LastName = GetUserAttribute(productList, "LastName"),
                Email = GetUserAttribute(productList, "Email"),
                Phone = GetUserAttribute(productList, "Phone"),
                Address = GetUserAttribute(productList, "Address"),
                Company = GetUserAttribute(productList, "Company")
            };
        }

        private static string GetUserAttribute(ProductsList productList, string key)
        {
            string attr;
            try
            {
                // The value is read from the key within the "USER" entry, and whitespace-only
                // values are normalized to an empty string.
                attr = productList.Item("USER", key);
                if (String.IsNullOrWhiteSpace(attr))
                {
                    attr = String.Empty;
                }
            }
            catch
            {
                // Any failure of the lookup, such as a missing USER entry or key, is treated as an
                // empty value instead of propagating.
                attr = String.Empty;
            }
            return attr;
        }
    }
}
