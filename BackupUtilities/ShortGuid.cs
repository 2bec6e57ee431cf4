using System;

namespace BackupUtilities
{
    /// <summary>
    /// The 22 character text form of a Guid (URL-safe base64), used in file names.
    /// </summary>
    public struct ShortGuid
    {
        public Guid Value;

        public ShortGuid(Guid guid)
        {
            Value = guid;
        }

        public override string ToString()
        {
            return Convert.ToBase64String(Value.ToByteArray()).Replace("/", "_").Replace("+", "-").Substring(0, 22);
        }

        public static implicit operator ShortGuid(Guid guid)
        {
            return new ShortGuid(guid);
        }
    }
}
