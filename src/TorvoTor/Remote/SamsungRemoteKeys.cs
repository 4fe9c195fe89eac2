namespace TorvoTor.Remote;

/// <summary>The key codes the TV's remote-control channel takes.</summary>
public static class SamsungRemoteKeys
{
    public static string Digit(int digit) => "KEY_" + digit;
}
