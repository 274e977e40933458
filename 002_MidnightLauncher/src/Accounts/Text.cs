namespace Midnight.Launcher.Accounts;

/// <summary>Messages the account classes show the player.</summary>
internal static class Text
{
    public static class Account
    {
        public const string KeychainUnavailable = "The macOS keychain could not be reached, so the account could not be saved.";
        public const string KeyringUnavailable = "The system keyring could not be reached, so the account could not be saved. Unlock the keyring (GNOME Keyring or KWallet) and try again.";
    }

    public static class Skins
    {
        public const string TooLarge = "That picture is too large for a skin.";
        public const string NotPng = "That file is not a PNG picture.";
        public const string NotTexture = "A skin is 64×64 or 64×32 pixels; this picture is {0}×{1}.";
    }
}
