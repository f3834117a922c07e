/*
 * Unit tests that call the installer's private static methods through reflection. PatchConfig gets
 * CP932 bytes, ReadRecord gets a JSON file, and ResolveGame gets path text. Call unwraps
 * TargetInvocationException, so Assert.Throws sees the installer's own exception type. Const reads
 * the hash constants so the test records hold the exact values the installer compares against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// The rules that install, repair and uninstall rest on, called through the installer's private
/// static methods.
/// </summary>
public sealed class RuleTests
{
    /// <summary>
    /// Passing true makes a missing type throw at class load instead of yielding null.
    /// </summary>
    internal static readonly Type Installer = Type.GetType("FontPatchInstaller, FontPatchInstaller", true);
    private static readonly Encoding Cp932 = Encoding.GetEncoding(932);

    internal static object Call(string name, params object[] args)
    {
        try
        {
            // Looks the method up by name only, so the name must be unique among the installer's
            // non-public static methods.
            return Installer.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }
        catch (TargetInvocationException error)
        {
            // Rethrows the inner exception with its own stack trace.
            ExceptionDispatchInfo.Capture(error.InnerException).Throw();
            // Never reached. The compiler requires it because it cannot tell that Throw always
            // throws.
            throw;
        }
    }

    private static string Const(string name)
    {
        // GetRawConstantValue only works on const fields.
        return (string)Installer.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
    }

    private static string PatchConfig(string config, int? size)
    {
        // Round trip string to CP932 bytes and back. A null size means no size is asked for.
        return Cp932.GetString((byte[])Call("PatchConfig", Cp932.GetBytes(config), size));
    }

    [Fact]
    public void PatchConfigReplacesFontKeysInPlaceAndKeepsOtherLines()
    {
        // LF input comes out with CRLF. The face line, matched despite its case and spaces, is
        // replaced in place by DialogueSize, Bold and Face. Size=1 and the other sections stay.
        // The last line keeps its missing line end.
        Assert.Equal("[Sound]\r\nBGM=80\r\n[Font]\r\nDialogueSize=24\r\nBold=1\r\nFace=Panicon Proxy SC\r\nSize=1\r\n[Option]\r\nVoice=オン",
            PatchConfig("[Sound]\nBGM=80\n[Font]\nface = MS Gothic\nSize=1\n[Option]\nVoice=オン", 24));
    }

    [Fact]
    public void PatchConfigRefusesWhatItCannotEditSafely()
    {
        // A second Font section differing only in case is refused.
        Assert.Throws<InvalidOperationException>(() => PatchConfig("[Font]\r\nBold=0\r\n[font]\r\n", null));
        // A key repeated with a different case and spacing is refused.
        Assert.Throws<InvalidOperationException>(() => PatchConfig("[Font]\r\nBold=0\r\n bold = 1\r\n", null));
        // Size 20 is refused, as it is by ReadRecord.
        Assert.Throws<InvalidOperationException>(() => PatchConfig("[Font]\r\n", 20));
        // 0xED40 is an NEC-selected IBM extension that reads as U+7E8A, which writes back as 0xFA5C.
        Assert.Throws<InvalidOperationException>(() => Call("PatchConfig", new byte[] { 0xED, 0x40 }, null));
    }

    private static object ReadRecord(Dictionary<string, object> record)
    {
        // The record is passed as a file path, so it is written to a temp file that finally
        // deletes even when ReadRecord throws.
        string path = Path.GetTempFileName();
        try
        {
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(record));
            return Call("ReadRecord", path);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void ReadRecordAcceptsOnlyKnownSchemasSystemHashesAndSizes()
    {
        var record = new Dictionary<string, object>
        {
            { "Schema", "panicon-font-install/1" },
            { "ScriptOriginalHash", Const("OriginalScriptHash") },
            { "ScriptPatchedHash", Const("PreviousScriptHash") },
            { "FontSha256", Const("FontHash") },
        };
        // Schema 1 needs neither system hashes nor a size.
        Assert.NotNull(ReadRecord(record));
        record["Schema"] = "panicon-font-install/2";
        // Schema 2 without system hashes is refused.
        Assert.Throws<InvalidOperationException>(() => ReadRecord(record));
        record["SystemOriginalHash"] = Const("OriginalSystemHash");
        record["SystemPatchedHash"] = Const("PatchedSystemHash");
        record["DialogueSize"] = 24;
        Assert.NotNull(ReadRecord(record));
        record["DialogueSize"] = 20;
        // Only the known sizes pass; 20 does not.
        Assert.Throws<InvalidOperationException>(() => ReadRecord(record));
        record["DialogueSize"] = 24;
        record["Schema"] = "panicon-font-install/3";
        // An unknown schema is refused even with otherwise valid fields.
        Assert.Throws<InvalidOperationException>(() => ReadRecord(record));
    }

    [Fact]
    public void ResolveGameTakesAQuotedPathAndRefusesAnEmptyOneOrAFolderWithoutTheGame()
    {
        string game = JobTests.Stubs("game");
        // Surrounding spaces and quotes are stripped, and the plain path comes back.
        Assert.Equal(game, Call("ResolveGame", "  \"" + game + "\" "));
        Assert.Throws<InvalidOperationException>(() => Call("ResolveGame", " "));
        // The previous stub folder lacks the game files, so it is refused.
        Assert.Throws<InvalidOperationException>(() => Call("ResolveGame", JobTests.Stubs("previous")));
    }
}
