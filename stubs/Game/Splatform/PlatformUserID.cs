// The game's plain stand-in: Splatform.PlatformUserID, a user's id on a platform ("Platform_id" as text).
using System;

namespace Splatform
{
    public struct PlatformUserID : IEquatable<PlatformUserID>
    {
        public static readonly PlatformUserID None = new PlatformUserID();

        public string m_platform;
        public string m_userID;

        public PlatformUserID(string platform, string userID)
        {
            m_platform = platform;
            m_userID = userID;
        }

        public PlatformUserID(string text)
        {
            this = TryParse(text, out PlatformUserID parsed) ? parsed : None;
        }

        public bool IsValid => !string.IsNullOrEmpty(m_platform) && !string.IsNullOrEmpty(m_userID);

        public static bool TryParse(string text, out PlatformUserID userID)
        {
            userID = None;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            int separator = text.IndexOf('_');
            if (separator <= 0 || separator == text.Length - 1)
            {
                return false;
            }
            userID = new PlatformUserID(text.Substring(0, separator), text.Substring(separator + 1));
            return true;
        }

        public bool Equals(PlatformUserID other) => m_platform == other.m_platform && m_userID == other.m_userID;

        public override bool Equals(object obj) => obj is PlatformUserID other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(m_platform ?? "", m_userID ?? "");

        public static bool operator ==(PlatformUserID left, PlatformUserID right) => left.Equals(right);

        public static bool operator !=(PlatformUserID left, PlatformUserID right) => !left.Equals(right);

        public override string ToString() => IsValid ? m_platform + "_" + m_userID : "";
    }
}
