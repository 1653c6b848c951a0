/*
 * Pairs a name with an address in a simple mutable object.
 */
namespace WelneVik.Impl
{
    public class AddressEntryEx
    {
        public string Name  { get; set; }
        public string Address { get; set; }

        /// <summary>
        /// Stores both arguments as given, with no null or empty checks.
        /// </summary>
        public AddressEntryEx(string name, string address)
        {
            Name = name;
            Address = address;
        }
    }
}
