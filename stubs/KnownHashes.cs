// Stand-in for src/KnownHashes.cs: the SHA-256 of the stand-in game and payload in this folder
// (game/, payload/, previous/), in place of the real game's and patch's files.
internal static partial class FontPatchInstaller
{
    private const string OriginalScriptHash =
        "d8016966effae75f12df09ec542595b308df6f131531216bfd885d2a643ed2d7";
    private const string PatchedScriptHash =
        "8c04e77441ef9bea82d5f30c75f895dcbcf85efa9845615d24816c7002d3c9b6";
    private const string OriginalSystemHash =
        "bc847eb865bb3bb8af756e82a0d2477f5019283237b3aaeb99deaba4e197b815";
    private const string PatchedSystemHash =
        "ae76166d7e4e61e22be55a56690af521568780a7b9d9be24d7d483163367f91f";
    private const string PreviousScriptHash =
        "5d2ade23343ac52f11b8d440d3b61a32d302b775aea317bba94bde84d707dac8";
    private const string FontHash =
        "3e51d81b37d38e14ef9f6fdf0e4b5f9f7ecaf7a0fff6295ce212bf81bf5cf016";
    private const string GameExeHash =
        "7e4a6cd8b533c130a265083d2da02accec5998639309d837566f6d1b5404d388";
}
