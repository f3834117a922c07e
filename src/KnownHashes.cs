internal static partial class FontPatchInstaller
{
    /// <summary>
    /// Each constant is 64 hex digits, the length of a SHA-256 digest in lower case. The rule tests
    /// read these by name through GetRawConstantValue, so they must stay const fields with these
    /// exact names.
    /// </summary>
    private const string OriginalScriptHash =
        "c3b5be482301da8fb770279ad301f1275d659cbd8fc684f114363c00e0e3626c";
    private const string PatchedScriptHash =
        "d739f27158c73bc149acf749e1a0d43dcd941691cca864014efbc840872727e5";
    /// <summary>
    /// A record with schema panicon-font-install/2 is only accepted when it carries this pair as
    /// SystemOriginalHash and SystemPatchedHash.
    /// </summary>
    private const string OriginalSystemHash =
        "206b0e9fbe37a55ee8769d100a6216ff024a4f288a2d119581e06cfd384f907a";
    private const string PatchedSystemHash =
        "f7402fc166c1c8ce79582c6ff1468aa2eecc4c01ca9c74af7aa386e31514e354";
    /// <summary>
    /// A schema panicon-font-install/1 record is accepted with this value as its ScriptPatchedHash.
    /// </summary>
    private const string PreviousScriptHash =
        "da84a698a091f91032c83acce967b73d981841a7b2f1d61591a4ddc3862ffb43";
    private const string FontHash =
        "46213922894513546b7e797fd7520e96d15954baac77c79323368d1efed1cecf";
    private const string GameExeHash =
        "902f3c80a510604a80454beef07e142992e680f4ebc91a7c7f796ff36d9afdb0";
}
