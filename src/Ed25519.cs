using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Heroica
{
    internal static class Ed25519
    {
        // RFC 8032 verification of a 64-byte signature with a raw 32-byte public key.
        public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
        {
            var signer = new Ed25519Signer();
            signer.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            signer.BlockUpdate(message, 0, message.Length);
            return signer.VerifySignature(signature);
        }
    }
}
