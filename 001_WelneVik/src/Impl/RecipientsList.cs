using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WelneVik.Impl
{
    /// <summary>
    /// This is a list with special function to add recipients to a mail.
    /// </summary>
    public class RecipientsList : List<AddressEntryEx>
    {
        /// <summary>
        /// Eine Liste die eine To Stinrg zurück gibt die zum Anhängen an das To Feld zurück gibt.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Joins the addresses with a single comma and no space; an empty list yields an empty
            // string, and each entry's Address is appended as is, even when empty.
            StringBuilder sb = new StringBuilder();

            bool bFirst = true;
            foreach (AddressEntryEx entry in this)
            {
                if (!bFirst)
                {
                    sb.Append(",");
                }

                sb.Append(entry.Address);

                bFirst = false;
            }

            return sb.ToString();
        }
    }
}
