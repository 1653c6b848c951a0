/*
 * Holds one attachment's numeric id, its size as an unsigned 64-bit value and its file name. The
 * properties read and write the private fields directly, with no checks.
 */
using System;

namespace Solterex.Net.Shared.Data
{
    [Serializable]
    public class AttachmentItem
    {
        private uint _id;
        private ulong _size;
        private string _fileName;

        public uint Id
        {
            get
            {
                return _id;
            }

            set
            {
                _id = value;
            }
        }

        public ulong Size
        {
            get
            {
                return _size;
            }

            set
            {
                _size = value;
            }
        }

        public string FileName
        {
            get
            {
                return _fileName;
            }

            set
            {
                _fileName = value;
            }
        }

        /// <summary>
        /// Stores the arguments unchanged, so a null or empty file name is kept as given.
        /// </summary>
        public AttachmentItem(uint id, ulong size, string fileName)
        {
            _id = id;
            _size = size;
            _fileName = fileName;
        }

        /// <summary>
        /// Leaves Id and Size at 0 and FileName null until the setters are called.
        /// </summary>
        public AttachmentItem()
        { }
    }
}
