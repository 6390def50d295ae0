/*
 * Adds value equality to a UserIdentity so identities can be compared and used inside dictionary
 * keys. Anonymous identities are all equal, user-name identities compare user name and password,
 * and certificate identities compare raw certificate bytes.
 */
using System;
using Opc.Ua;

namespace UAWrapper.UAClient
{
    internal class EquatableUserIdentity : UserIdentity
    {
        private CertificateIdentifier m_certificateIdentifier;
        /// <summary>
        /// These start empty rather than null, so the parameterless and certificate constructors
        /// leave Equals and GetHashCode able to call methods on them.
        /// </summary>
        private string m_username = "";
        private string m_password = "";

        internal EquatableUserIdentity()
        {
        }

        internal EquatableUserIdentity(string username, string password) : base(username, password)
        {
            m_username = username;
            m_password = password;
        }

        internal EquatableUserIdentity(CertificateIdentifier certificateIdentifier) : base(certificateIdentifier)
        {
            m_certificateIdentifier = certificateIdentifier;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is EquatableUserIdentity))
            {
                return false;
            }
            EquatableUserIdentity comparedIdentity = (EquatableUserIdentity) obj;
            
            if (TokenType != comparedIdentity.TokenType)
            {
                return false;
            }

            if (TokenType == UserTokenType.Anonymous)
            {
                return true;
            }

            if (TokenType == UserTokenType.UserName)
            {
                return m_username.Equals(comparedIdentity.m_username) 
                    && m_password.Equals(comparedIdentity.m_password);
            }

            // Certificates of different length are unequal without a byte comparison; token types
            // other than the three handled here fall through to false.
            if (TokenType == UserTokenType.Certificate
                && m_certificateIdentifier.RawData.Length == comparedIdentity.m_certificateIdentifier.RawData.Length)
            {
                for (int i = 0; i < m_certificateIdentifier.RawData.Length; i++)
                {
                    if (m_certificateIdentifier.RawData[i] != comparedIdentity.m_certificateIdentifier.RawData[i])
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Likely the case for anonymous users.
            if (TokenType == UserTokenType.Anonymous)
            {
                // It must not be zero.
                return 1;
            }

            if (TokenType == UserTokenType.UserName)
            {
                // Equal name and password give equal sums, so the hash agrees with Equals.
                return m_username.GetHashCode() + m_password.GetHashCode();
            }

            if (TokenType == UserTokenType.Certificate)
            {
                // http://stackoverflow.com/questions/263400/what-is-the-best-algorithm-for-overriding-gethashcode
                int hash = 0;
                foreach (byte raw in m_certificateIdentifier.RawData)
                {   
                    // Multiplication binds tighter than XOR, so this is (hash * 31) ^ raw; for
                    // bytes 1 then 2: 0 * 31 ^ 1 = 1, then 31 ^ 2 = 29.
                    hash = hash * 31 ^ raw;
                }
                return hash;
            }

            return base.GetHashCode();
        }
    }
}
