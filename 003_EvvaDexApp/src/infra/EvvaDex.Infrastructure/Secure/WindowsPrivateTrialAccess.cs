using EvvaDex.Infrastructure.Licensing;
using System.Security.Cryptography;
using System.Text;

namespace EvvaDex.App.Licensing;

internal static partial class WindowsPrivateTrialAccess
{
    internal static readonly byte[] Entropy = Encoding.UTF8.GetBytes("EvvaDex.PrivateTrial.v1");

    internal static PrivateTrialCredential? LoadCurrent(string device)
    {
        string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Load(Path.Combine(root, "EvvaDex", "PrivateAcceptance", "access.bin"), device);
    }
}

internal static partial class WindowsPrivateOwnerAccess
{
    internal static readonly byte[] Entropy = Encoding.UTF8.GetBytes("EvvaDex.PrivateOwner.v1");

    internal static PrivateOwnerCredential? LoadCurrent(string device)
    {
        string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Load(Path.Combine(root, "EvvaDex", "PrivateAcceptance", "owner-access.bin"), device);
    }
}
