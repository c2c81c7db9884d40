/*
 * Builds the licensing services for a commercial build. Create reads the PEM public key embedded
 * in the assembly, validates it through CreateVerifier and reads this computer's device id, then
 * passes both to the private constructor. The constructor wires a LicenceSession with a per-user
 * Windows state store and exposes a LicenceActivation that uses the same device id and an HTTP
 * issuer. Dispose releases only that issuer.
 */
using System;
using System.IO;
using EvvaDex.Core.Licensing;
using EvvaDex.Infrastructure.Licensing;

namespace EvvaDex.App.Licensing
{
    internal sealed class CommercialLicenceRuntime : IDisposable
    {
        public static bool IsRequired => true;
        private readonly HttpLicenceIssuer _issuer;

        public ILicenceActivation Activation { get; }

        private CommercialLicenceRuntime(SignedLicenceVerifier verifier, string deviceId)
        {
            _issuer = new HttpLicenceIssuer();
            var session = new LicenceSession(verifier, WindowsLicenceStateStore.ForCurrentUser(), deviceId);
            Activation = new LicenceActivation(session, _issuer, deviceId);
        }

        public static CommercialLicenceRuntime Create()
        {
            if (!IsRequired)
            {
                throw new InvalidOperationException("Not a commercial build.");
            }
            // Creation fails at once when the resource is missing, rather than building a session
            // that cannot verify licences.
            using var embedded = typeof(CommercialLicenceRuntime).Assembly.GetManifestResourceStream("EvvaDex.LicencePublicKey.pem")
                ?? throw new InvalidOperationException("The licence verification key is missing.");
            using var reader = new StreamReader(embedded);
            return new CommercialLicenceRuntime(CreateVerifier(reader.ReadToEnd()), WindowsLicenceDeviceId.ReadCurrent());
        }

        /// <summary>
        /// Rejects text over 8192 characters, a missing block or a label other than PUBLIC KEY, and
        /// any non-whitespace text around the block. Trimming both spans lets a trailing newline
        /// pass, while any prefix changes the length.
        /// </summary>
        internal static SignedLicenceVerifier CreateVerifier(string pem)
        {
            // Accept only a single PUBLIC KEY block that makes up the whole text.
            if (pem.Length > 8192
                || !System.Security.Cryptography.PemEncoding.TryFind(pem.AsSpan(), out var fields)
                || !pem.AsSpan(fields.Label).SequenceEqual("PUBLIC KEY")
                || pem.AsSpan(fields.Location).Trim().Length != pem.AsSpan().Trim().Length)
            {
                throw new InvalidOperationException("A single public verification key is required.");
            }
            return new SignedLicenceVerifier(pem);
        }

        public void Dispose() => _issuer.Dispose();
    }
}
