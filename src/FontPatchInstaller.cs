/*
 * Installs, repairs and removes a patch in a game directory: it swaps in packaged script.bin and
 * panicon.bin, adds Font keys to the game's configure.cfg and to a per-user configure.cfg, and
 * registers a bundled TrueType font for the current user. Files are recognized by SHA-256 against
 * fixed hash constants. Each operation checks the states it expects before writing, stages new
 * bytes beside the target, and undoes finished steps in reverse when a later step throws. A JSON
 * manifest and a backup folder in the game directory carry state from Install to repairs and
 * Uninstall. The window and Main both call Run, and SelfTest replays these paths in a temporary
 * directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal static partial class FontPatchInstaller
{
    /// <summary>
    /// Returns the number of fonts added. Install treats zero as failure and reports
    /// Marshal.GetLastWin32Error, which only holds the call's error because SetLastError is true
    /// here.
    /// </summary>
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int AddFontResourceEx(string path, uint flags, IntPtr reserved);

    /// <summary>
    /// Must be given the same path and flags that were passed to AddFontResourceEx. Every call site
    /// in this class ignores the returned bool.
    /// </summary>
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool RemoveFontResourceEx(string path, uint flags, IntPtr reserved);

    /// <summary>
    /// GDI declarations used only by ValidateFontSelection, which asks Windows which face and
    /// character set it actually picks for FontFamily.
    /// </summary>
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateFont(int height, int width, int escapement, int orientation,
        int weight, uint italic, uint underline, uint strikeOut, uint charSet, uint outputPrecision,
        uint clipPrecision, uint quality, uint pitchAndFamily, string face);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr hdc);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetTextFace(IntPtr hdc, int count, StringBuilder face);
    [DllImport("gdi32.dll")] private static extern int GetTextCharset(IntPtr hdc);

    /// <summary>
    /// Used only by BroadcastFontChange, which discards both the return value and the out result.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessageTimeout(IntPtr window, uint message, IntPtr wparam, IntPtr lparam,
        uint flags, uint timeout, out IntPtr result);

    private const string ReleaseVersion = "1.0.0";
    /// <summary>
    /// One of the three accepted dialogue sizes. PatchConfig, ReadRecord, ShowWindow and the
    /// self-test each list it next to 22 and 24, and a plain new Deployment uses it, so the command
    /// line always installs with this size.
    /// </summary>
    private const int RecommendedDialogueSize = 26;

    private const string FontFamily = "Panicon Proxy SC";
    private const string FontFileName = "Panicon-Proxy-SC-877.ttf";
    /// <summary>
    /// Registry value name under Deployment.RegistryPath. RegistryFont, SetRegistryFont and
    /// RemoveRegistryFont read, write or delete only this one value.
    /// </summary>
    private const string FontValueName = "Panicon Proxy SC Bold (TrueType)";
    /// <summary>
    /// Its presence in the game directory sends Install down the repair path, and Uninstall refuses
    /// to run without it. Install creates it as its last write, and Uninstall deletes it as its
    /// last step, so an interrupted uninstall can be retried.
    /// </summary>
    private const string ManifestName = "_panicon_font_install.json";
    /// <summary>
    /// Folder inside the game directory for script.bin.orig, panicon.bin.orig, configure.cfg.orig
    /// and hash-named user config copies. SaveBackup never overwrites a file here, and Uninstall
    /// leaves the folder in place.
    /// </summary>
    private const string BackupName = "_panicon_font_backup";

    /// <summary>
    /// Payloads are read from this directory, logs and self-test reports are written into it, and
    /// its parent is the default game directory on the command line.
    /// </summary>
    private static readonly string Package =
        AppDomain.CurrentDomain.BaseDirectory;
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// No byte order mark on write. Invalid bytes throw on read, so a damaged manifest fails in
    /// ReadRecord instead of decoding to replacement characters.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// Code page 932 with exception fallbacks: undecodable bytes and unencodable characters both
    /// throw. Callers still compare a decode–encode round trip byte for byte, which catches input
    /// that decodes but would not be written back identically.
    /// </summary>
    private static readonly Encoding Cp932 =
        Encoding.GetEncoding(932, EncoderFallback.ExceptionFallback,
            DecoderFallback.ExceptionFallback);
    /// <summary>
    /// Shared log buffer. Log appends timestamped lines, Run clears it at the start of each action,
    /// and WriteLog dumps it to a file. SelfTest never clears it, so its lines accumulate until the
    /// selftest log is written on failure.
    /// </summary>
    private static readonly List<string> Messages = new List<string>();

    /// <summary>
    /// Per-run settings passed into Install and Uninstall: where the font file goes, which registry
    /// key lists it, and the dialogue size. For SelfTest it also carries a private mode with an
    /// isolated user config and flags that throw at chosen points to exercise rollback. A plain new
    /// Deployment() gives the real per-user locations and the recommended size.
    /// </summary>
    private sealed class Deployment
    {
        /// <summary>
        /// When true, the font is loaded with the private flag, BroadcastFontChange does nothing,
        /// and UserConfigPath returns UserConfigOverride, which must then be set.
        /// </summary>
        public bool PrivateTest;
        /// <summary>
        /// The current user's local font folder under LocalApplicationData.
        /// </summary>
        public string FontDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft", "Windows", "Fonts");
        /// <summary>
        /// Relative to HKEY_CURRENT_USER. SelfTest points it at a fresh subkey of its own.
        /// </summary>
        public string RegistryPath =
            @"Software\Microsoft\Windows NT\CurrentVersion\Fonts";
        /// <summary>
        /// Each of these throws an IOException right after the named write, so the self-test can
        /// check that rollback restores every earlier step.
        /// </summary>
        public bool FailAfterConfig;
        public bool FailUpgradeAfterScript;
        public bool FailAfterUserConfig;
        public bool FailAfterSystem;
        public string UserConfigOverride;
        // FR_PRIVATE avoids the default Windows broadcast for isolated
        // self-tests. Normal installs make the exact same registered file
        // usable by processes started after installation.
        public uint FontFlags { get { return PrivateTest ? 0x10u : 0u; } }
        /// <summary>
        /// PatchConfig only accepts 22, 24 or the recommended size, so any other value makes
        /// install and repair throw before writing.
        /// </summary>
        public int DialogueSize = RecommendedDialogueSize;
    }

    /// <summary>
    /// Manifest contents, stored as JSON. Hashes come in original/patched pairs, so Uninstall can
    /// accept a file in either state and Restore knows what to put back. Schema /1 records have no
    /// panicon.bin hashes and may have no DialogueSize. RepairInstall fills these in and moves the
    /// record to schema /2. The UserConfig fields stay null until PrepareUserConfig first runs for
    /// this game.
    /// </summary>
    public sealed class InstallRecord
    {
        public string Schema;
        /// <summary>
        /// Either the current patched hash or PreviousScriptHash. The second value makes Install
        /// run UpgradeScript before repairing.
        /// </summary>
        public string ScriptOriginalHash;
        public string ScriptPatchedHash;
        public string SystemOriginalHash;
        public string SystemPatchedHash;
        /// <summary>
        /// Null in records written before sizes existed. RestoreUserConfig then treats only Face
        /// and Bold as owned.
        /// </summary>
        public int? DialogueSize;
        public string ConfigOriginalHash;
        public string ConfigPatchedHash;
        public string FontSha256;
        public string FontPath;
        /// <summary>
        /// True only when this install copied the font file or created the registry value.
        /// Uninstall removes only what these flags say it created and leaves a pre-existing
        /// matching font alone.
        /// </summary>
        public bool FontFileCreated;
        public bool FontRegistryCreated;
        public string UserConfigPath;
        /// <summary>
        /// False means the user config was absent before the first edit, so Uninstall deletes the
        /// file instead of writing the original back.
        /// </summary>
        public bool UserConfigExisted;
        public string UserConfigOriginalHash;
        /// <summary>
        /// Hash of the bytes the patch last wrote to the user config. Uninstall restores the whole
        /// original only while the file still has exactly this hash.
        /// </summary>
        public string UserConfigPatchedHash;
    }

    /// <summary>
    /// A user config change prepared before any write. Before and After hold full file contents,
    /// and Applied records that the write began.
    /// </summary>
    private sealed class UserConfigEdit
    {
        public string Path;
        public bool Existed;
        public byte[] Before;
        public byte[] After;
        public bool Applied;
    }

    /// <summary>
    /// Returns lowercase hex, or null when the file does not exist. Callers compare the result
    /// directly with hash constants, so a missing file counts as a mismatch unless null is listed
    /// explicitly, as in Restore and RollbackUserConfig.
    /// </summary>
    private static string Hash(string path)
    {
        if (!File.Exists(path)) return null;
        using (var stream = File.OpenRead(path))
        using (var sha = SHA256.Create())
        {
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Same format as the file overload, so a buffer hash and a file hash compare equal for equal
    /// bytes. An empty array hashes to the fixed SHA-256 of zero bytes, which is what an absent
    /// user config is recorded as.
    /// </summary>
    private static string Hash(byte[] bytes)
    {
        using (var sha = SHA256.Create())
        {
            return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Every precondition failure becomes an InvalidOperationException carrying a user-facing
    /// message. The self-test checks for rejections by catching this type.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Uses the local clock in 24-hour hours:minutes:seconds format.
    /// </summary>
    private static void Log(string message)
    {
        Messages.Add(DateTime.Now.ToString("HH:mm:ss") + " " + message);
    }

    /// <summary>
    /// Writes to install.log, uninstall.log or selftest.log in Package. Errors are swallowed so a
    /// log failure cannot replace the exception that Run or Main is reporting.
    /// </summary>
    private static void WriteLog(string action)
    {
        try
        {
            File.WriteAllLines(Path.Combine(Package, action + ".log"), Messages, Utf8);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Strips surrounding whitespace and double quotes, as a pasted path may carry them, and makes
    /// the path absolute. The directory counts as the game only if panicon.exe there hashes to
    /// GameExeHash.
    /// </summary>
    private static string ResolveGame(string path)
    {
        Require(!string.IsNullOrWhiteSpace(path), "请先选择 panicon.exe 所在的游戏目录。");
        string resolved = Path.GetFullPath(path.Trim().Trim('"'));
        Require(Directory.Exists(resolved), "游戏目录不存在：" + resolved);
        Require(Hash(Path.Combine(resolved, "panicon.exe")) == GameExeHash,
            "请选择本作原版 panicon.exe 所在目录；程序版本或哈希不匹配。");
        return resolved;
    }

    /// <summary>
    /// Tries the installer's own directory, then its parent, and returns the first one whose
    /// panicon.exe matches GameExeHash. Returns an empty string, not null, so it can fill the path
    /// text box directly.
    /// </summary>
    private static string DefaultGameDirectory()
    {
        string release = Package.TrimEnd(Path.DirectorySeparatorChar);
        var parent = Directory.GetParent(release);
        foreach (string candidate in new[] { release, parent == null ? null : parent.FullName })
        {
            if (candidate != null &&
                Hash(Path.Combine(candidate, "panicon.exe")) == GameExeHash)
                return candidate;
        }
        return string.Empty;
    }

    /// <summary>
    /// Checks all three payload files before the game directory is even resolved, so a damaged
    /// package stops Install with nothing changed.
    /// </summary>
    private static void CheckPackage()
    {
        Require(Hash(Path.Combine(Package, "script.bin")) == PatchedScriptHash,
            "补丁 script.bin 缺失或哈希不匹配。");
        Require(Hash(Path.Combine(Package, "panicon.bin")) == PatchedSystemHash,
            "补丁 panicon.bin 缺失或哈希不匹配。");
        Require(Hash(Path.Combine(Package, "_tl", "PaniconProxy.ttf")) == FontHash,
            "专用字体缺失或哈希不匹配。");
    }

    /// <summary>
    /// Adds or overwrites Face, Bold and, when given, DialogueSize in the file's single [Font]
    /// section and leaves other lines as they are. Lines are rejoined with CRLF, so LF-only or
    /// mixed endings come out as CRLF. Example: empty input splits to one empty line, gets no extra
    /// blank, and returns a leading CRLF followed by [Font], Face=FontFamily, Bold=1,
    /// DialogueSize=26 and a final CRLF. The method only computes bytes; callers decide where to
    /// write them.
    /// </summary>
    private static byte[] PatchConfig(byte[] original, int? dialogueSize = null)
    {
        // A null size means the caller does not want DialogueSize touched, as for the
        // game-directory configure.cfg.
        Require(!dialogueSize.HasValue ||
                new[] { 22, 24, RecommendedDialogueSize }.Contains(dialogueSize.Value),
            "对话字号请选择 22、24 或 26。");
        string text = Cp932.GetString(original);
        // Refuses files whose bytes would not survive decode and re-encode, because every
        // unrelated line is written back through the same encoding.
        Require(Cp932.GetBytes(text).SequenceEqual(original),
            "configure.cfg 无法无损往返 CP932，已停止。");
        // Splitting a text that ends with a newline yields a trailing empty element, so joining
        // restores the final line break. For example, "A\r\nB\r\n" gives A, B and an empty line.
        var lines = Regex.Split(text, "\r\n|\n|\r").ToList();
        var fontStarts = Enumerable.Range(0, lines.Count)
            .Where(index => lines[index].Trim().Equals("[Font]", StringComparison.OrdinalIgnoreCase))
            .ToList();
        var fontValues = new Dictionary<string, string>
        {
            { "Face", FontFamily },
            { "Bold", "1" },
        };
        if (dialogueSize.HasValue) fontValues.Add("DialogueSize", dialogueSize.Value.ToString());
        // Two [Font] headers would leave it unclear which one the game reads, so the method stops
        // instead of choosing one.
        Require(fontStarts.Count < 2, "configure.cfg 包含多个 [Font] 段，请先检查。");
        if (fontStarts.Count == 0)
        {
            // Adds a blank separator only when the last line has text. A file ending in a newline
            // already ends with an empty element.
            if (lines.Count > 0 && lines[lines.Count - 1].Length > 0) lines.Add(string.Empty);
            lines.Add("[Font]");
            foreach (var value in fontValues) lines.Add(value.Key + "=" + value.Value);
            lines.Add(string.Empty);
        }
        else
        {
            int start = fontStarts[0];
            int end = lines.Count;
            // The section ends at the next line that looks like any bracketed header, or at the
            // end of the file.
            for (int index = start + 1; index < lines.Count; index++)
            {
                if (Regex.IsMatch(lines[index].Trim(), @"^\[.*\]$"))
                {
                    end = index;
                    break;
                }
            }
            foreach (var pair in fontValues)
            {
                string key = pair.Key;
                // Key names are inserted into the pattern unescaped. That works only because the
                // keys here contain no regex metacharacters.
                var existing = Enumerable.Range(start + 1, end - start - 1)
                    .Where(index => Regex.IsMatch(lines[index], @"^\s*" + key + @"\s*=", RegexOptions.IgnoreCase))
                    .ToList();
                // Duplicates inside the section stop the run, because editing only one of them
                // would leave the effective value unclear.
                Require(existing.Count < 2, "configure.cfg 中 " + key + " 重复，已停止。");
                string replacement = key + "=" + pair.Value;
                if (existing.Count == 1) lines[existing[0]] = replacement;
                else
                {
                    // Missing keys go directly under the header. A key inserted later therefore
                    // sits above one inserted earlier. Moving end keeps the next key's search
                    // covering the grown section.
                    lines.Insert(start + 1, replacement);
                    end += 1;
                }
            }
        }
        return Cp932.GetBytes(string.Join("\r\n", lines));
    }

    /// <summary>
    /// Returns null when the key or the value is absent. A value of any non-string registry type
    /// throws, so Install never treats it as a path.
    /// </summary>
    private static string RegistryFont(Deployment deployment)
    {
        using (var key = Registry.CurrentUser.OpenSubKey(deployment.RegistryPath))
        {
            if (key == null) return null;
            object value = key.GetValue(FontValueName);
            if (value == null) return null;
            Require(value is string, "专用字体注册项类型异常。");
            return (string)value;
        }
    }

    private static void SetRegistryFont(Deployment deployment, string path)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(deployment.RegistryPath))
        {
            key.SetValue(FontValueName, path, RegistryValueKind.String);
        }
    }

    /// <summary>
    /// Deletes only a value that still names expectedPath, compared case-insensitively, so a
    /// registration changed by someone else since is kept. DeleteValue with false does not throw if
    /// the value has already gone.
    /// </summary>
    private static void RemoveRegistryFont(Deployment deployment, string expectedPath)
    {
        if (!string.Equals(RegistryFont(deployment), expectedPath, StringComparison.OrdinalIgnoreCase))
            return;
        using (var key = Registry.CurrentUser.OpenSubKey(deployment.RegistryPath, true))
        {
            key.DeleteValue(FontValueName, false);
        }
    }

    /// <summary>
    /// Does nothing in private tests, since those load the font with the private flag. Otherwise it
    /// sends to handle 0xffff with flag 0x2 and a 1000 ms timeout. Its result is ignored, so a slow
    /// or failed send never stops install, rollback or uninstall.
    /// </summary>
    private static void BroadcastFontChange(Deployment deployment)
    {
        if (deployment.PrivateTest) return;
        IntPtr result;
        SendMessageTimeout(new IntPtr(0xffff), 0x001d, IntPtr.Zero, IntPtr.Zero,
            0x2, 1000, out result);
    }

    /// <summary>
    /// After the font is loaded, asks GDI to create FontFamily at character set 128 and checks that
    /// the selected face and charset really are those, not a substitute. The negative height
    /// requests a character height, as GDI defines it. A failed check throws, and Install's
    /// rollback then unloads and unregisters the font before any game file has been replaced.
    /// </summary>
    private static void ValidateFontSelection()
    {
        const int LF_FACESIZE = 32;
        IntPtr dc = CreateCompatibleDC(IntPtr.Zero);
        IntPtr font = CreateFont(-LF_FACESIZE, 0, 0, 0, 700, 0, 0, 0, 128, 0, 0, 4, 0,
            FontFamily);
        Require(dc != IntPtr.Zero && font != IntPtr.Zero, "无法建立字体校验上下文。");
        IntPtr old = SelectObject(dc, font);
        try
        {
            // Capacity is four times LF_FACESIZE, and that capacity is passed as the buffer length
            // GetTextFace may fill.
            var face = new StringBuilder(LF_FACESIZE * 4);
            GetTextFace(dc, face.Capacity, face);
            Require(face.ToString().Equals(FontFamily, StringComparison.OrdinalIgnoreCase),
                "Windows 未选择专用字体，实际选择：" + face);
            Require(GetTextCharset(dc) == 128, "Windows 未按日文字集选择专用字体。");
        }
        finally
        {
            // The previous object is selected back first, because GDI should not delete a font
            // that is still selected into a device context.
            SelectObject(dc, old);
            DeleteObject(font);
            DeleteDC(dc);
        }
    }

    /// <summary>
    /// Copies only when no backup exists, so the first saved original is never overwritten. The
    /// hash check then rejects an existing backup taken from a different file, which stops an
    /// install over a game whose backup does not match what it is about to replace.
    /// </summary>
    private static void SaveBackup(string source, string target, string expectedHash)
    {
        if (!File.Exists(target)) File.Copy(source, target, false);
        Require(Hash(target) == expectedHash, "备份与当前原件不一致：" + Path.GetFileName(target));
    }

    /// <summary>
    /// Accepts only manifests written for this patch: schema /1 or /2, the known original script, a
    /// script patched hash of either the previous or the current build, and this font.
    /// </summary>
    private static InstallRecord ReadRecord(string path)
    {
        var record = Json.Deserialize<InstallRecord>(File.ReadAllText(path, Utf8));
        Require(record != null &&
                    new[] { "panicon-font-install/1", "panicon-font-install/2" }
                        .Contains(record.Schema) &&
                    record.ScriptOriginalHash == OriginalScriptHash &&
                    new[] { PreviousScriptHash, PatchedScriptHash }
                        .Contains(record.ScriptPatchedHash) &&
                    record.FontSha256 == FontHash,
            "安装记录与本补丁不一致。");
        // Schema /1 may lack both panicon.bin hashes. Any record carrying them must match the
        // current pair.
        Require((record.Schema == "panicon-font-install/1" &&
                 record.SystemOriginalHash == null && record.SystemPatchedHash == null) ||
                (record.SystemOriginalHash == OriginalSystemHash &&
                 record.SystemPatchedHash == PatchedSystemHash),
            "姓名资源安装记录与本补丁不一致。");
        // Rejects a stored size outside 22, 24 and the recommended size, because RestoreUserConfig
        // rewrites DialogueSize lines using this value.
        Require(!record.DialogueSize.HasValue ||
                new[] { 22, 24, RecommendedDialogueSize }.Contains(record.DialogueSize.Value),
            "安装记录中的字号无效。");
        return record;
    }

    /// <summary>
    /// File.Replace is called with no backup file, and Move is used when the destination does not
    /// exist yet. Either way the staged file is consumed. Staged files are created in the
    /// destination's own directory.
    /// </summary>
    private static void ReplaceFile(string staged, string destination)
    {
        if (File.Exists(destination)) File.Replace(staged, destination, null);
        else File.Move(staged, destination);
    }

    /// <summary>
    /// Writes to a uniquely named temporary file beside the destination, then swaps it in. The
    /// finally block removes the temporary file if the write or the swap failed before consuming
    /// it, so no stray .tmp file is left behind.
    /// </summary>
    private static void WriteAtomic(string destination, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination));
        string temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, data);
            ReplaceFile(temp, destination);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    // Respect the profile actually used by the game instead of merely
    // finding a similarly named directory.
    private static string UserConfigPath(Deployment deployment)
    {
        // Self-tests must supply an isolated path, so the real profile file is never touched.
        if (deployment.PrivateTest)
        {
            Require(!string.IsNullOrEmpty(deployment.UserConfigOverride),
                "自检未指定隔离的用户配置目录。");
            return deployment.UserConfigOverride;
        }
        // The game's configure.cfg inside the current user's Documents folder, under a fixed
        // subpath.
        string documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        Require(!string.IsNullOrEmpty(documents), "无法取得当前用户的文档目录。");
        return Path.Combine(documents, "ESCUDE", "PanicalConfusion", "configure.cfg");
    }

    /// <summary>
    /// Names the backup user-configure.&lt;hash&gt;.orig, so different original contents never
    /// share a file name. The lowercase 64-hex check rejects null or any other text before it is
    /// built into a path.
    /// </summary>
    private static string UserConfigBackup(string game, string hash)
    {
        Require(hash != null && Regex.IsMatch(hash, "^[0-9a-f]{64}$"),
            "用户配置备份哈希格式异常。");
        return Path.Combine(game, BackupName, "user-configure." + hash + ".orig");
    }

    /// <summary>
    /// The limit is 1,048,576 bytes. FileInfo.Length throws for a missing file, so callers check
    /// existence first.
    /// </summary>
    private static byte[] ReadSmallConfig(string path)
    {
        Require(new FileInfo(path).Length <= 1024 * 1024L,
            "配置文件超过安全读取范围：" + path);
        return File.ReadAllBytes(path);
    }

    /// <summary>
    /// Computes the patched user config and records the original the first time only. On later runs
    /// it checks that the path and the hash-named backup are still the ones recorded. The record is
    /// only changed in memory; the caller writes the manifest. A missing file is prepared as empty,
    /// so Before is an empty array and After is a fresh [Font] section.
    /// </summary>
    private static UserConfigEdit PrepareUserConfig(string game, InstallRecord record,
        Deployment deployment)
    {
        string path = UserConfigPath(deployment);
        bool existed = File.Exists(path);
        byte[] before = existed ? ReadSmallConfig(path) : new byte[] { };
        byte[] after = PatchConfig(before, deployment.DialogueSize);
        // The backup folder must exist before the first hash-named user backup is written into it.
        Directory.CreateDirectory(Path.Combine(game, BackupName));
        if (string.IsNullOrEmpty(record.UserConfigPath))
        {
            record.UserConfigPath = path;
            record.UserConfigExisted = existed;
            record.UserConfigOriginalHash = Hash(before);
            string original = UserConfigBackup(game, record.UserConfigOriginalHash);
            // An earlier run may already have left this exact backup, which is reused because its
            // name comes from the hash.
            if (!File.Exists(original)) File.WriteAllBytes(original, before);
            Require(Hash(original) == record.UserConfigOriginalHash,
                "用户配置备份校验失败。");
        }
        else
        {
            // Full-path comparison catches a record from another user profile or another override
            // directory.
            Require(Path.GetFullPath(record.UserConfigPath)
                    .Equals(Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase),
                "用户配置路径与安装记录不一致。");
            Require(Hash(UserConfigBackup(game, record.UserConfigOriginalHash)) ==
                    record.UserConfigOriginalHash,
                "用户配置的原始备份缺失或不同。");
        }
        // The patched hash follows the latest size choice only while the file still holds exactly
        // what the patch wrote. Uninstall puts the whole original back for a file matching it, so
        // options the game saved since the install must send it down the merging path instead.
        if (record.UserConfigPatchedHash == null || Hash(before) == record.UserConfigPatchedHash)
            record.UserConfigPatchedHash = Hash(after);
        // Recorded even when the file already held this size, so the manifest always reflects the
        // latest choice.
        record.DialogueSize = deployment.DialogueSize;
        return new UserConfigEdit
        {
            Path = path,
            Existed = existed,
            Before = before,
            After = after,
        };
    }

    /// <summary>
    /// No-ops when the patch changes nothing, leaving Applied false so rollback does not touch the
    /// file. Otherwise it checks that the file still holds Before, or is still absent. Applied is
    /// set before the write, so a write that fails midway is still rolled back.
    /// </summary>
    private static void ApplyUserConfig(UserConfigEdit edit)
    {
        if (edit.Before.SequenceEqual(edit.After)) return;
        Require(edit.Existed ? Hash(edit.Path) == Hash(edit.Before) : !File.Exists(edit.Path),
            "用户配置在预检后发生变化，已停止。");
        edit.Applied = true;
        WriteAtomic(edit.Path, edit.After);
        Require(Hash(edit.Path) == Hash(edit.After), "用户字体配置写入校验失败。");
    }

    /// <summary>
    /// Acts only after ApplyUserConfig began writing. It refuses to overwrite a file matching
    /// neither Before nor After, because that means someone else changed it. A file that did not
    /// exist before is deleted instead of being written back as empty.
    /// </summary>
    private static void RollbackUserConfig(UserConfigEdit edit)
    {
        if (edit == null || !edit.Applied) return;
        string current = Hash(edit.Path);
        Require(current == Hash(edit.Before) || current == Hash(edit.After) || current == null,
            "用户配置在失败后被外部修改，未覆盖。");
        if (edit.Existed) WriteAtomic(edit.Path, edit.Before);
        else if (File.Exists(edit.Path)) File.Delete(edit.Path);
    }

    // A game can already be installed while its configure.cfg partially or
    // completely lacks the font values, depending on which version wrote the
    // game directory. Repair it idempotently with the same atomic path used to
    // create an installation. The user's window/audio selections are left
    // untouched.
    private static void RepairInstall(string game, InstallRecord record,
        Deployment deployment)
    {
        // Repairs an installation in three writes in order: user config, then panicon.bin if it is
        // still original, then the manifest. If any of them fails, the catch undoes whichever ones
        // had started. The game's own configure.cfg and script.bin are not rewritten here.
        string manifest = Path.Combine(game, ManifestName);
        // Snapshot of the manifest bytes, used to detect outside changes and to put the old record
        // back on failure.
        byte[] previousRecord = File.ReadAllBytes(manifest);
        string system = Path.Combine(game, "panicon.bin");
        string systemBackup = Path.Combine(game, BackupName, "panicon.bin.orig");
        string previousSystemHash = Hash(system);
        // panicon.bin may still be original, as in schema /1 installs. It may be patched only if
        // the record already claims the patched pair.
        Require(previousSystemHash == OriginalSystemHash ||
                    (record.SystemPatchedHash == PatchedSystemHash &&
                     previousSystemHash == PatchedSystemHash),
            "panicon.bin 与已知原版或本补丁不符，未覆盖。");
        // An original panicon.bin is backed up before it is replaced. A patched one must already
        // have its backup.
        if (previousSystemHash == OriginalSystemHash)
            SaveBackup(system, systemBackup, OriginalSystemHash);
        Require(Hash(systemBackup) == OriginalSystemHash, "panicon.bin 原件备份缺失或不同。");
        // Kept in memory so a failed repair writes back exactly the previous bytes, whether those
        // were original or patched.
        byte[] previousSystem = File.ReadAllBytes(system);
        var edit = PrepareUserConfig(game, record, deployment);
        bool systemApplied = false;
        bool recordApplied = false;
        try
        {
            ApplyUserConfig(edit);
            if (deployment.FailAfterUserConfig)
                throw new IOException("Injected failure after user config repair");
            // Writes panicon.bin only when it is not already patched, so repeating a repair leaves
            // it untouched.
            if (previousSystemHash != PatchedSystemHash)
            {
                Require(Hash(system) == previousSystemHash,
                    "姓名资源在预检后发生变化。");
                systemApplied = true;
                WriteAtomic(system, File.ReadAllBytes(Path.Combine(Package, "panicon.bin")));
            }
            if (deployment.FailAfterSystem)
                throw new IOException("Injected failure after system resource repair");
            // Also confirms an already-patched file, because the system hashes in the record are
            // about to be set.
            Require(Hash(system) == PatchedSystemHash, "姓名资源写入后哈希不同。");
            record.SystemOriginalHash = OriginalSystemHash;
            record.SystemPatchedHash = PatchedSystemHash;
            record.Schema = "panicon-font-install/2";
            // Refuses to overwrite a manifest that changed during this repair. recordApplied is
            // set only after this check passes.
            Require(File.ReadAllBytes(manifest).SequenceEqual(previousRecord),
                "安装记录在字体修复期间发生变化。");
            recordApplied = true;
            WriteAtomic(manifest, Utf8.GetBytes(Json.Serialize(record)));
            // Reading the record back checks that the new manifest parses and passes ReadRecord's
            // rules.
            ReadRecord(manifest);
        }
        catch (Exception error)
        {
            var rollbackErrors = new List<string>();
            // Each undo step runs separately, so one failing step does not skip the others. Their
            // messages are appended to the original error.
            Action<Action> rollback = action =>
            {
                try { action(); }
                catch (Exception rollbackError) { rollbackErrors.Add(rollbackError.Message); }
            };
            rollback(() => RollbackUserConfig(edit));
            if (systemApplied)
                rollback(() =>
                {
                    // Writes the previous panicon.bin back only if the current file is the
                    // previous or the patched version.
                    Require(Hash(system) == previousSystemHash ||
                            Hash(system) == PatchedSystemHash,
                        "姓名资源已被外部修改，未覆盖。");
                    WriteAtomic(system, previousSystem);
                });
            if (recordApplied) rollback(() => WriteAtomic(manifest, previousRecord));
            throw new InvalidOperationException(
                error.Message + (rollbackErrors.Count == 0
                    ? "\r\n本次姓名和字号修改已恢复。"
                    : "\r\n恢复时遇到问题：" + string.Join("; ", rollbackErrors)),
                error);
        }
        Log("已核对并设置游戏实际读取的字体配置：" + record.UserConfigPath);
        Log("已补全词典说话人姓名；对话及回看正文字号：" + record.DialogueSize + "。");
        Log("专用字体为 Panicon Proxy SC；已修复的剧情脚本和字体保持原内容。");
        Log("请关闭已打开的游戏窗口，再转日区启动 panicon.exe。");
    }

    /// <summary>
    /// Splits the text into lines the same way PatchConfig does, and throws for bytes that would
    /// not survive re-encoding.
    /// </summary>
    private static List<string> ConfigLines(byte[] bytes)
    {
        string text = Cp932.GetString(bytes);
        Require(Cp932.GetBytes(text).SequenceEqual(bytes), "用户配置无法无损往返 CP932。");
        return Regex.Split(text, "\r\n|\n|\r").ToList();
    }

    /// <summary>
    /// Tracks whether the current section is [Font] as it scans. It returns the first line in any
    /// [Font] section whose key matches, ignoring case and leading spaces, or -1 when there is
    /// none.
    /// </summary>
    private static int FontKeyLine(List<string> lines, string key)
    {
        bool inFont = false;
        for (int index = 0; index < lines.Count; index++)
        {
            string trimmed = lines[index].Trim();
            if (Regex.IsMatch(trimmed, @"^\[.*\]$"))
                inFont = trimmed.Equals("[Font]", StringComparison.OrdinalIgnoreCase);
            else if (inFont &&
                     Regex.IsMatch(lines[index], @"^\s*" + key + @"\s*=",
                         RegexOptions.IgnoreCase))
                return index;
        }
        return -1;
    }

    /// <summary>
    /// Returns the text after the first '=', trimmed and with surrounding quotes removed, or null
    /// when the key is absent. Example: a line   Face = "MS Gothic" gives MS Gothic.
    /// </summary>
    private static string FontKeyValue(List<string> lines, string key)
    {
        int index = FontKeyLine(lines, key);
        return index >= 0 ? lines[index].Substring(lines[index].IndexOf('=') + 1)
            .Trim().Trim('"') : null;
    }

    // Preserve whatever window, part-picture, audio and unrelated options the
    // game has saved since installation; remove only exact values owned by
    // this font patch. If the user manually changed one of those font keys,
    // keep that user's current value.
    private static void RestoreUserConfig(string game, InstallRecord record,
        Deployment deployment)
    {
        // Manifests written before user-config management have no path recorded, so there is
        // nothing to restore.
        if (string.IsNullOrEmpty(record.UserConfigPath)) return;
        string path = UserConfigPath(deployment);
        Require(Path.GetFullPath(path).Equals(Path.GetFullPath(record.UserConfigPath),
                StringComparison.OrdinalIgnoreCase),
            "用户配置路径不同，已停止恢复。");
        // The backup is checked before anything else, even when the config file turns out to be
        // missing.
        string backup = UserConfigBackup(game, record.UserConfigOriginalHash);
        Require(Hash(backup) == record.UserConfigOriginalHash,
            "用户配置的原件备份缺失或不同。");
        if (!File.Exists(path))
        {
            Log("用户配置已被移除，保留当前状态。");
            return;
        }
        byte[] current = ReadSmallConfig(path);
        byte[] original = ReadSmallConfig(backup);
        // An untouched patched file is replaced by the whole original, or deleted when the
        // original did not exist. Any other content goes to the key-by-key merge below.
        if (Hash(current) == record.UserConfigPatchedHash)
        {
            if (record.UserConfigExisted) WriteAtomic(path, original);
            else File.Delete(path);
            return;
        }

        var lines = ConfigLines(current);
        var originalLines = ConfigLines(original);
        var owned = new Dictionary<string, string>
        {
            { "Face", FontFamily },
            { "Bold", "1" },
        };
        if (record.DialogueSize.HasValue)
            owned.Add("DialogueSize", record.DialogueSize.Value.ToString());
        foreach (var pair in owned)
        {
            string key = pair.Key;
            string value = pair.Value;
            // Values are compared ordinally. For example, DialogueSize=22 after a 26 install is
            // kept, while Face=FontFamily is restored to the original line, or removed if the
            // original had no such key.
            if (!string.Equals(FontKeyValue(lines, key), value, StringComparison.Ordinal))
            {
                Log("用户自行更改了 Font." + key + "，保留当前值。");
                continue;
            }
            int lineIndex = FontKeyLine(lines, key);
            int originalIndex = FontKeyLine(originalLines, key);
            if (originalIndex < 0) lines.RemoveAt(lineIndex);
            else lines[lineIndex] = originalLines[originalIndex];
        }
        // Removes a [Font] header the patch added once its section has no non-blank lines left.
        // Blank lines stay in place. For example, baseline "[Screen]…Volume=77" loses its three
        // keys and the header but keeps one extra empty line before the end.
        if (!originalLines.Any(line => line.Trim().Equals("[Font]", StringComparison.OrdinalIgnoreCase)))
        {
            int fontHeader = lines.FindIndex(line =>
                line.Trim().Equals("[Font]", StringComparison.OrdinalIgnoreCase));
            if (fontHeader >= 0)
            {
                int next = fontHeader + 1;
                while (next < lines.Count &&
                       !Regex.IsMatch(lines[next].Trim(), @"^\[.*\]$")) next++;
                if (!lines.Skip(fontHeader + 1).Take(next - fontHeader - 1)
                         .Any(line => !string.IsNullOrWhiteSpace(line)))
                    lines.RemoveAt(fontHeader);
            }
        }
        string result = string.Join("\r\n", lines);
        // An originally absent file whose merge leaves only whitespace is deleted instead of being
        // written back as blank lines.
        if (!record.UserConfigExisted && string.IsNullOrWhiteSpace(result))
            File.Delete(path);
        else WriteAtomic(path, Cp932.GetBytes(result));
        Log("已恢复用户字体设置，保留游戏运行后更新的窗口和其他选项。");
    }

    /// <summary>
    /// Moves an install recorded with PreviousScriptHash to the current script. Script and manifest
    /// are swapped in from staged copies, and the old script is kept staged for rollback. Unlike
    /// Install, its catch rethrows the original exception unchanged, so an injected failure reaches
    /// the caller as an IOException.
    /// </summary>
    private static void UpgradeScript(string game, InstallRecord record, Deployment deployment)
    {
        string script = Path.Combine(game, "script.bin");
        string manifest = Path.Combine(game, ManifestName);
        string backup = Path.Combine(game, BackupName);
        // Both the record and the file must show the previous build. Any other state is left for
        // the user to inspect.
        Require(record.ScriptPatchedHash == PreviousScriptHash && Hash(script) == PreviousScriptHash,
            "旧版脚本状态不匹配，未覆盖。");
        Require(Hash(Path.Combine(backup, "script.bin.orig")) == OriginalScriptHash &&
                Hash(Path.Combine(backup, "configure.cfg.orig")) == record.ConfigOriginalHash,
            "原件备份缺失或不同，修复已停止。");
        byte[] previousRecord = File.ReadAllBytes(manifest);
        // All temporary names share one random prefix in the game directory, so the finally block
        // can remove exactly these three files.
        string stagedPrefix = Path.Combine(game, "_panicon_acp_fix_" + Guid.NewGuid().ToString("N"));
        string stagedNewScript = stagedPrefix + ".script.tmp";
        string stagedOldScript = stagedPrefix + ".rollback.tmp";
        string stagedRecord = stagedPrefix + ".record.tmp";
        bool scriptApplied = false;
        bool recordApplied = false;
        try
        {
            // A byte copy of the previous script. On failure Restore uses it as the backup to put
            // back.
            File.Copy(script, stagedOldScript, false);
            File.Copy(Path.Combine(Package, "script.bin"), stagedNewScript, false);
            Require(Hash(stagedOldScript) == PreviousScriptHash &&
                    Hash(stagedNewScript) == PatchedScriptHash,
                "修复临时文件校验失败。");
            // Changes the in-memory record before the staged manifest is serialized. The caller
            // re-reads the manifest afterwards, so this change counts only once written.
            record.ScriptPatchedHash = PatchedScriptHash;
            File.WriteAllText(stagedRecord, Json.Serialize(record), Utf8);
            // Set before the replace, so a failing ReplaceFile still triggers the rollback of the
            // script.
            scriptApplied = true;
            ReplaceFile(stagedNewScript, script);
            if (deployment.FailUpgradeAfterScript)
                throw new IOException("Injected failure during ACP upgrade");
            recordApplied = true;
            ReplaceFile(stagedRecord, manifest);
            Require(Hash(script) == PatchedScriptHash &&
                    ReadRecord(manifest).ScriptPatchedHash == PatchedScriptHash,
                "修复写入后校验失败。");
            Log("已修复旧版脚本包的 ACP 字典越界问题。");
            Log("译文、专用字体、配置和原件备份保持原有内容；安装记录已同步更新。");
            Log("请使用此前正常的转日区方式启动 panicon.exe。");
        }
        catch
        {
            // Restore accepts the target as previous, patched or missing, and copies the staged
            // previous script back unless it is already there.
            if (scriptApplied) Restore(stagedOldScript, script, PreviousScriptHash, PatchedScriptHash);
            if (recordApplied)
            {
                // The old manifest bytes are written to a staged file and swapped in, the same way
                // the new record was written.
                File.WriteAllBytes(stagedRecord, previousRecord);
                ReplaceFile(stagedRecord, manifest);
            }
            throw;
        }
        finally
        {
            foreach (string temp in new[] { stagedNewScript, stagedOldScript, stagedRecord })
                if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Rejects a damaged backup and a target that is neither original, patched nor missing. It
    /// copies only when the target is not already original, so running it again after a partial
    /// restore succeeds without rewriting.
    /// </summary>
    private static void Restore(string backup, string target, string originalHash, string patchedHash)
    {
        Require(Hash(backup) == originalHash, "原件备份损坏：" + backup);
        string current = Hash(target);
        Require(current == originalHash || current == patchedHash || current == null,
            "文件被外部修改，未覆盖：" + target);
        if (current != originalHash) File.Copy(backup, target, true);
        Require(Hash(target) == originalHash, "原件恢复校验失败：" + target);
    }

    /// <summary>
    /// A fresh install checks everything first, then does the work in order: backups, staged
    /// copies, font file and registry, then font load and validation, a recheck of the game files,
    /// the three game-file swaps, the user config, and finally the manifest. Each step sets its
    /// flag just before acting, and the catch undoes flagged steps in roughly reverse order. If a
    /// manifest already exists, Install repairs or upgrades instead.
    /// </summary>
    private static void Install(string target, Deployment deployment)
    {
        CheckPackage();
        string game = ResolveGame(target);
        string script = Path.Combine(game, "script.bin");
        string system = Path.Combine(game, "panicon.bin");
        string config = Path.Combine(game, "configure.cfg");
        string manifest = Path.Combine(game, ManifestName);
        string backup = Path.Combine(game, BackupName);
        string fontPath = Path.Combine(deployment.FontDirectory, FontFileName);

        // The repair path: game configure.cfg and script.bin must still match the record, and the
        // recorded font file must still be the expected font. Anything else stops with no change.
        if (File.Exists(manifest))
        {
            InstallRecord existing = ReadRecord(manifest);
            Require(Hash(script) == existing.ScriptPatchedHash &&
                    Hash(config) == existing.ConfigPatchedHash &&
                    Hash(existing.FontPath) == FontHash,
                "已有安装记录但文件状态不同，请先检查或卸载。");
            Require(Hash(system) == OriginalSystemHash ||
                    (existing.SystemPatchedHash == PatchedSystemHash &&
                     Hash(system) == PatchedSystemHash),
                "panicon.bin 已被其他补丁或外部程序修改，未覆盖。");
            // An older script build is upgraded first. The manifest is then re-read, because
            // UpgradeScript rewrote it and RepairInstall snapshots the file it reads.
            if (existing.ScriptPatchedHash != PatchedScriptHash)
            {
                UpgradeScript(game, existing, deployment);
                RepairInstall(game, ReadRecord(manifest), deployment);
                return;
            }
            RepairInstall(game, existing, deployment);
            return;
        }
        // Markers and files from earlier install methods stop a fresh install before any change is
        // made.
        Require(!File.Exists(Path.Combine(game, "_panical_zh_cmd_install.txt")) &&
                !File.Exists(Path.Combine(game, "_panical_zh_install.json")),
            "检测到旧 UIF 补丁安装记录，请先用旧包的 Uninstall.cmd 卸载。");
        Require(!File.Exists(Path.Combine(game, "winmm.dll")) &&
                !File.Exists(Path.Combine(game, "uif_config.json")),
            "检测到旧 winmm.dll 或 uif_config.json。请先恢复原版，避免同时启用字符替换。");
        Require(Hash(script) == OriginalScriptHash,
            "script.bin 不是本补丁对应的原版；未覆盖。");
        Require(Hash(system) == OriginalSystemHash,
            "panicon.bin 不是本补丁对应的原版；未覆盖。");
        Require(File.Exists(config), "游戏 configure.cfg 缺失。");
        byte[] originalConfig = File.ReadAllBytes(config);
        // The game-directory config is patched without a size, so DialogueSize is written only to
        // the user config.
        byte[] patchedConfig = PatchConfig(originalConfig);
        string originalConfigHash = Hash(originalConfig);
        string patchedConfigHash = Hash(patchedConfig);
        // An existing registration is reused rather than replaced: its path, resolved against
        // FontDirectory when relative, must already hold the expected font. createdRegistry stays
        // false, so Uninstall later leaves the registration alone.
        string registryFont = RegistryFont(deployment);
        bool createdRegistry = registryFont == null;
        if (registryFont != null)
        {
            fontPath = Path.IsPathRooted(registryFont)
                ? registryFont
                : Path.Combine(deployment.FontDirectory, registryFont);
            Require(Hash(fontPath) == FontHash,
                "已有同名字体版本不同；未覆盖字体或游戏文件。");
        }
        // A font file is created only when nothing exists at the target path. An existing file
        // must already be this exact font.
        bool createdFont = !File.Exists(fontPath);
        Require(createdFont || Hash(fontPath) == FontHash,
            "专用字体目标文件存在且内容不同。");

        // Backups are taken before any staging. SaveBackup keeps an older identical backup, so a
        // retried install reuses it.
        Directory.CreateDirectory(backup);
        SaveBackup(script, Path.Combine(backup, "script.bin.orig"), OriginalScriptHash);
        SaveBackup(system, Path.Combine(backup, "panicon.bin.orig"), OriginalSystemHash);
        SaveBackup(config, Path.Combine(backup, "configure.cfg.orig"), originalConfigHash);

        string stagedPrefix = Path.Combine(game, "_panicon_font_" + Guid.NewGuid().ToString("N"));
        string stagedScript = stagedPrefix + ".script.tmp";
        string stagedSystem = stagedPrefix + ".system.tmp";
        string stagedConfig = stagedPrefix + ".config.tmp";
        bool copiedFont = false;
        bool wroteRegistry = false;
        bool loadedFont = false;
        bool gameConfigApplied = false;
        bool scriptApplied = false;
        bool systemApplied = false;
        bool recordCreated = false;
        UserConfigEdit userConfigEdit = null;
        try
        {
            // Staged copies sit in the game directory under a random prefix. They are hash-checked
            // before anything is registered or replaced.
            File.Copy(Path.Combine(Package, "script.bin"), stagedScript, false);
            File.Copy(Path.Combine(Package, "panicon.bin"), stagedSystem, false);
            File.WriteAllBytes(stagedConfig, patchedConfig);
            Require(Hash(stagedScript) == PatchedScriptHash &&
                    Hash(stagedSystem) == PatchedSystemHash &&
                    Hash(stagedConfig) == patchedConfigHash,
                "临时文件哈希检查失败。");

            if (createdFont)
            {
                Directory.CreateDirectory(deployment.FontDirectory);
                File.Copy(Path.Combine(Package, "_tl", "PaniconProxy.ttf"), fontPath, false);
                copiedFont = true;
            }
            if (createdRegistry)
            {
                SetRegistryFont(deployment, fontPath);
                wroteRegistry = true;
            }
            // Loading and validating the font happens before any game file is touched. A failure
            // here only requires unloading the font and removing the registry value and the copied
            // file.
            Require(AddFontResourceEx(fontPath, deployment.FontFlags, IntPtr.Zero) > 0,
                "Windows 无法加载专用字体，错误：" + Marshal.GetLastWin32Error());
            loadedFont = true;
            ValidateFontSelection();
            BroadcastFontChange(deployment);

            // Do not absorb later manual game edits. If the game changed after
            // preflight, no game file has been replaced yet and the caller can
            // start over from the new state.
            Require(Hash(script) == OriginalScriptHash &&
                    Hash(system) == OriginalSystemHash &&
                    Hash(config) == originalConfigHash,
                "预检后游戏文件发生变化，已停止。");
            // Flags are set before each ReplaceFile. Restore accepts a target that is original,
            // patched or missing, so a swap that failed midway is still recoverable.
            gameConfigApplied = true;
            ReplaceFile(stagedConfig, config);
            if (deployment.FailAfterConfig) throw new IOException("Injected failure after config write");
            scriptApplied = true;
            ReplaceFile(stagedScript, script);
            systemApplied = true;
            ReplaceFile(stagedSystem, system);
            if (deployment.FailAfterSystem) throw new IOException("Injected failure after system resource install");
            Require(Hash(script) == PatchedScriptHash && Hash(system) == PatchedSystemHash &&
                    Hash(config) == patchedConfigHash,
                "安装后文件哈希检查失败。");

            // Built only after all three game files check out, so the recorded patched hashes
            // describe files that really exist on disk.
            var record = new InstallRecord
            {
                Schema = "panicon-font-install/2",
                ScriptOriginalHash = OriginalScriptHash,
                ScriptPatchedHash = PatchedScriptHash,
                ConfigOriginalHash = originalConfigHash,
                SystemOriginalHash = OriginalSystemHash,
                SystemPatchedHash = PatchedSystemHash,
                ConfigPatchedHash = patchedConfigHash,
                FontSha256 = FontHash,
                FontPath = fontPath,
                FontFileCreated = createdFont,
                FontRegistryCreated = createdRegistry,
            };
            // PrepareUserConfig fills the user config fields of this new record before it is
            // serialized below.
            userConfigEdit = PrepareUserConfig(game, record, deployment);
            ApplyUserConfig(userConfigEdit);
            if (deployment.FailAfterUserConfig)
                throw new IOException("Injected failure after user config write");
            // CreateNew throws if a manifest has appeared since the preflight check, instead of
            // overwriting it.
            using (var manifestWriter = new FileStream(manifest, FileMode.CreateNew, FileAccess.Write))
            {
                // The manifest is the marker that uninstall may restore files
                // in this exact game directory. If writing fails below,
                // it must not remain as an orphan marker for a user-authored
                // target file that happens to match the later patched hash.
                recordCreated = true;
                byte[] recordBytes = Utf8.GetBytes(Json.Serialize(record));
                manifestWriter.Write(recordBytes, 0, recordBytes.Length);
            }
            Log("安装成功。剧情脚本、姓名资源和配置已备份在 " + BackupName + "。");
            Log("字体：" + FontFamily + "；不加载 UIF hook。");
            Log("词典说话人姓名已补全；对话及回看正文字号：" + record.DialogueSize + "。");
            Log("已设置实际读取的用户字体配置：" + record.UserConfigPath);
            Log("请用此前正常显示原版的转日区方式启动 panicon.exe。");
        }
        catch (Exception error)
        {
            var rollbackErrors = new List<string>();
            Action<Action> rollback = action =>
            {
                try { action(); }
                catch (Exception rollbackError) { rollbackErrors.Add(rollbackError.Message); }
            };
            // RollbackUserConfig returns at once when the edit was never prepared or never
            // applied.
            rollback(() => RollbackUserConfig(userConfigEdit));
            if (systemApplied)
                rollback(() => Restore(Path.Combine(backup, "panicon.bin.orig"), system,
                    OriginalSystemHash, PatchedSystemHash));
            if (scriptApplied) rollback(() => Restore(Path.Combine(backup, "script.bin.orig"), script,
                OriginalScriptHash, PatchedScriptHash));
            if (gameConfigApplied) rollback(() => Restore(Path.Combine(backup, "configure.cfg.orig"), config,
                originalConfigHash, patchedConfigHash));
            // Deleting the manifest comes after the game files are restored.
            if (recordCreated) rollback(() => File.Delete(manifest));
            if (loadedFont) rollback(() => RemoveFontResourceEx(fontPath, deployment.FontFlags, IntPtr.Zero));
            if (wroteRegistry) rollback(() => RemoveRegistryFont(deployment, fontPath));
            // The copied font is deleted only if no registration points anywhere any more and the
            // file still holds the expected font.
            if (copiedFont && RegistryFont(deployment) == null && Hash(fontPath) == FontHash)
                rollback(() => File.Delete(fontPath));
            // Sent unconditionally after rollback, so other processes are told the font set
            // changed even when only some steps had run.
            BroadcastFontChange(deployment);
            throw new InvalidOperationException(
                error.Message + (rollbackErrors.Count == 0
                    ? "\r\n本次修改已恢复。"
                    : "\r\n恢复时遇到问题：" + string.Join("; ", rollbackErrors)),
                error);
        }
        finally
        {
            // Staged files still present were never swapped in. Successful swaps consume them.
            if (File.Exists(stagedScript)) File.Delete(stagedScript);
            if (File.Exists(stagedSystem)) File.Delete(stagedSystem);
            if (File.Exists(stagedConfig)) File.Delete(stagedConfig);
        }
    }

    /// <summary>
    /// Checks every game file and backup before changing anything, then restores in this order:
    /// user config, panicon.bin, script.bin, configure.cfg. After that it cleans up the font and
    /// deletes the manifest last. If a step throws, the manifest stays, and because Restore accepts
    /// files that are already original, a second run can finish the job.
    /// </summary>
    private static void Uninstall(string target, Deployment deployment)
    {
        string game = ResolveGame(target);
        string manifest = Path.Combine(game, ManifestName);
        Require(File.Exists(manifest), "未找到本专用字体补丁的安装记录。");
        InstallRecord record = ReadRecord(manifest);
        string script = Path.Combine(game, "script.bin");
        string system = Path.Combine(game, "panicon.bin");
        string config = Path.Combine(game, "configure.cfg");
        string backup = Path.Combine(game, BackupName);
        Require(Hash(Path.Combine(backup, "script.bin.orig")) == OriginalScriptHash &&
                Hash(Path.Combine(backup, "configure.cfg.orig")) == record.ConfigOriginalHash,
            "原件备份缺失或哈希不匹配，未覆盖游戏文件。");
        // Each file may be original or patched. Original counts because an earlier interrupted
        // uninstall may already have restored it.
        Require(new[] { OriginalScriptHash, record.ScriptPatchedHash }.Contains(Hash(script)),
            "script.bin 被外部修改，未覆盖。");
        Require(new[] { record.ConfigOriginalHash, record.ConfigPatchedHash }.Contains(Hash(config)),
            "configure.cfg 被外部修改，未覆盖。");
        // Schema /1 installs never touched panicon.bin, so its checks and its restore are skipped
        // when no patched hash is recorded.
        if (record.SystemPatchedHash != null)
        {
            Require(Hash(Path.Combine(backup, "panicon.bin.orig")) == OriginalSystemHash,
                "panicon.bin 原件备份缺失或不同，未覆盖游戏文件。");
            Require(new[] { OriginalSystemHash, PatchedSystemHash }.Contains(Hash(system)),
                "panicon.bin 被外部修改，未覆盖。");
        }

        RestoreUserConfig(game, record, deployment);
        // Restore game data before touching the user's font directory.
        // This means the font can still be registered if the user then
        // decides to retry uninstall or inspect security software output.
        if (record.SystemPatchedHash != null)
            Restore(Path.Combine(backup, "panicon.bin.orig"), system, OriginalSystemHash,
                PatchedSystemHash);
        Restore(Path.Combine(backup, "script.bin.orig"), script,
            OriginalScriptHash, record.ScriptPatchedHash);
        Restore(Path.Combine(backup, "configure.cfg.orig"), config,
            record.ConfigOriginalHash, record.ConfigPatchedHash);

        // The recorded font path is checked only when this install created the file or the
        // registration. A pre-existing font the install merely reused is never removed, so its
        // path is not checked.
        string expectedPath = Path.Combine(deployment.FontDirectory, FontFileName);
        if (record.FontRegistryCreated || record.FontFileCreated)
            Require(Path.GetFullPath(record.FontPath).Equals(
                        Path.GetFullPath(expectedPath), StringComparison.OrdinalIgnoreCase),
                "字体安装记录中的路径异常；原脚本已恢复，字体清理暂停。");
        string currentRegistry = RegistryFont(deployment);
        // Only a value that is present and names another path counts as changed. A missing value
        // counts as unchanged.
        bool registryChanged = currentRegistry != null &&
            !string.Equals(currentRegistry, record.FontPath, StringComparison.OrdinalIgnoreCase);
        // The font is unloaded before its registry value is deleted, using the same
        // private-or-normal flags it was loaded with.
        if (record.FontRegistryCreated && !registryChanged)
        {
            RemoveFontResourceEx(record.FontPath, deployment.FontFlags, IntPtr.Zero);
            RemoveRegistryFont(deployment, record.FontPath);
            BroadcastFontChange(deployment);
        }
        // The file is deleted only if this install created it, the registration was not
        // redirected, and the content is still the expected font. Otherwise it stays and the fact
        // is logged.
        if (record.FontFileCreated && !registryChanged && File.Exists(record.FontPath))
        {
            if (Hash(record.FontPath) == FontHash) File.Delete(record.FontPath);
            else Log("字体文件已被修改，保留该字体文件。");
        }
        if (registryChanged)
            Log("字体注册项已变化，保留该注册及文件。");
        File.Delete(manifest);
        Log("已还原本补丁修改的剧情脚本、姓名资源和配置；原件备份保留。");
    }

    /// <summary>
    /// Clears the shared log, runs install for "install" and uninstall for any other action, and
    /// returns the collected messages. A failure is logged and rethrown. The finally block writes
    /// &lt;action&gt;.log in both cases.
    /// </summary>
    private static string Run(string action, string game, Deployment deployment)
    {
        Messages.Clear();
        try
        {
            if (action == "install") Install(game, deployment);
            else Uninstall(game, deployment);
            return string.Join("\r\n", Messages);
        }
        catch (Exception error)
        {
            Log("失败：" + error.Message);
            throw;
        }
        finally
        {
            WriteLog(action);
        }
    }

    /// <summary>
    /// Builds a fixed-size dialog and runs its message loop. Install and uninstall run
    /// synchronously on the UI thread through Run, and every input is disabled while one is in
    /// progress.
    /// </summary>
    private static void ShowWindow()
    {
        Application.EnableVisualStyles();
        var window = new Form
        {
            Text = "パニカル・コンフュージョン 简体中文补丁 v" + ReleaseVersion,
            ClientSize = new System.Drawing.Size(660, 292),
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            Font = new System.Drawing.Font("Microsoft YaHei UI", 9.0f),
        };
        var path = new TextBox
        {
            Left = 20,
            Top = 68,
            Width = 520,
            Text = DefaultGameDirectory(),
        };
        var intro = new Label
        {
            Left = 20,
            Top = 18,
            Width = 620,
            Height = 44,
            Text = "选择 panicon.exe 所在目录；已装字体版可直接点击“安装 / 修复”。" +
                   "\r\n安装会备份并设置本作的文档目录字体配置，仍需转日区启动。",
        };
        var browse = new Button { Text = "浏览…", Left = 552, Top = 66, Width = 88 };
        var sizeLabel = new Label
        {
            Text = "对话字号：", Left = 20, Top = 113, Width = 80,
        };
        // Fixed choices keep the offline installer self-test small and the
        // adjustment in one transaction.
        var size = new ComboBox
        {
            Left = 102, Top = 108, Width = 160, DropDownStyle = ComboBoxStyle.DropDownList,
        };
        var sizeValues = new[] { 22, 24, RecommendedDialogueSize };
        size.Items.AddRange(new object[] { "22（原大小）", "24（适中）", "26（推荐）" });
        // The combo box starts on the size already saved in the real user config, if that size is
        // 22, 24 or the recommended one. For example, DialogueSize=24 selects index 1. Any read or
        // decode error is swallowed and leaves the recommended size.
        int preferred = RecommendedDialogueSize;
        try
        {
            string configPath = UserConfigPath(new Deployment());
            int existing;
            if (File.Exists(configPath) &&
                int.TryParse(FontKeyValue(ConfigLines(ReadSmallConfig(configPath)), "DialogueSize"),
                    out existing) && sizeValues.Contains(existing))
                preferred = existing;
        }
        catch
        {
        }
        // Always a valid index, because preferred is either the recommended size or a value
        // already found in sizeValues.
        size.SelectedIndex = Array.IndexOf(sizeValues, preferred);
        var sizeNote = new Label
        {
            Left = 20, Top = 145, Width = 620, Height = 40,
            Text = "调整对话及回看正文；长句放不下时自动缩回原字号。" +
                   "\r\n姓名栏使用词典译名，大小保持 22；修改后请重启游戏。",
        };
        var install = new Button { Text = "安装 / 修复", Left = 220, Top = 200, Width = 100 };
        var uninstall = new Button { Text = "卸载", Left = 340, Top = 200, Width = 100 };
        var status = new Label
        {
            Left = 20, Top = 250, Width = 620, Height = 28,
            Text = "推荐字号 " + RecommendedDialogueSize + "；已有字号设置会自动保留。",
        };

        browse.Click += delegate
        {
            using (var dialog = new FolderBrowserDialog { SelectedPath = path.Text })
            {
                if (dialog.ShowDialog(window) == DialogResult.OK) path.Text = dialog.SelectedPath;
            }
        };

        Action<string> execute = delegate(string action)
        {
            install.Enabled = uninstall.Enabled = browse.Enabled = size.Enabled = path.Enabled = false;
            window.UseWaitCursor = true;
            status.Text = action == "install" ? "正在安装姓名资源并设置字号…" : "正在恢复原件…";
            // Lets the disabled controls and the status text repaint before the blocking work
            // starts.
            Application.DoEvents();
            try
            {
                // The selected index maps back through sizeValues, so the same three numbers
                // define both the list and the value used.
                string result = Run(action, path.Text,
                    new Deployment { DialogueSize = sizeValues[size.SelectedIndex] });
                status.Text = action == "install" ? "安装完成，请转日区启动 panicon.exe。" : "已还原原版。";
                MessageBox.Show(window, result, "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception error)
            {
                status.Text = "未完成，请查看 " + action + ".log。";
                MessageBox.Show(window, error.Message + "\r\n\r\n日志：" +
                    Path.Combine(Package, action + ".log"),
                    "未完成", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                window.UseWaitCursor = false;
                install.Enabled = uninstall.Enabled = browse.Enabled = size.Enabled = path.Enabled = true;
            }
        };
        install.Click += delegate { execute("install"); };
        uninstall.Click += delegate { execute("uninstall"); };

        window.Controls.AddRange(new Control[] { intro, path, browse, sizeLabel, size,
            sizeNote, install, uninstall, status });
        Application.Run(window);
    }

    /// <summary>
    /// Runs a fixed series of install, repair, upgrade and uninstall scenarios against a copy of
    /// the game in a temporary folder. The font goes to a private folder, the font registration to
    /// a throwaway registry key, and the user config to an isolated file. Scenarios share that
    /// state in order: each copyGame resets the game files and user config, but not the font or
    /// registry, which the scenarios clean up themselves. A JSON report is written only if every
    /// check passes.
    /// </summary>
    private static void SelfTest(string originalGame, string legacyArchive)
    {
        ResolveGame(originalGame);
        string sourceScript = Path.Combine(originalGame, "script.bin");
        string sourceSystem = Path.Combine(originalGame, "panicon.bin");
        string sourceConfig = Path.Combine(originalGame, "configure.cfg");
        // Allow this test to be run from an already patched original Windows
        // directory by using its immutable backup rather than reinstalling
        // twice into the same real-looking parent.
        if (Hash(sourceScript) != OriginalScriptHash)
        {
            sourceScript = Path.Combine(originalGame, BackupName, "script.bin.orig");
            sourceConfig = Path.Combine(originalGame, BackupName, "configure.cfg.orig");
        }
        // panicon.bin is checked separately, because a directory patched before name resources
        // existed may still hold the original.
        if (Hash(sourceSystem) != OriginalSystemHash)
            sourceSystem = Path.Combine(originalGame, BackupName, "panicon.bin.orig");
        Require(Hash(sourceScript) == OriginalScriptHash &&
                Hash(sourceSystem) == OriginalSystemHash && File.Exists(sourceConfig),
            "自检需要原版脚本和配置备份。");

        // A random temporary root with a non-ASCII folder name, so paths outside the ASCII range
        // are exercised as well.
        string root = Path.Combine(Path.GetTempPath(), "PaniconFontTest-" + Guid.NewGuid().ToString("N"));
        string game = Path.Combine(root, "日本語目录", "game");
        // A per-run registry key that the finally block deletes with its whole tree.
        string registryRoot = @"Software\PaniconFontPatchTests\" + Guid.NewGuid().ToString("N");
        var deployment = new Deployment
        {
            PrivateTest = true,
            FontDirectory = Path.Combine(root, "test fonts"),
            RegistryPath = registryRoot + @"\Fonts",
            // Use a realistic per-profile documents layout. This test must
            // never modify the real PanicalConfusion/configure.cfg file.
            UserConfigOverride = Path.Combine(root, "Documents", "ESCUDE",
                "PanicalConfusion", "configure.cfg"),
        };
        var tests = new List<string>();
        byte[] userConfigBaseline = Cp932.GetBytes(
            "[Screen]\r\nWindowWidth=1024\r\n[Option]\r\nVolume=77\r\n");
        // Resets the game copy and the user config to baseline and removes any earlier backup
        // folder. The backup folder is deleted only after confirming it lies inside the test root.
        Action copyGame = delegate
        {
            Directory.CreateDirectory(game);
            File.Copy(Path.Combine(originalGame, "panicon.exe"), Path.Combine(game, "panicon.exe"), true);
            File.Copy(sourceScript, Path.Combine(game, "script.bin"), true);
            File.Copy(sourceSystem, Path.Combine(game, "panicon.bin"), true);
            File.Copy(sourceConfig, Path.Combine(game, "configure.cfg"), true);
            // A regular user profile normally already has this directory; a
            // partial test root has not yet created it.
            Directory.CreateDirectory(Path.GetDirectoryName(deployment.UserConfigOverride));
            File.WriteAllBytes(deployment.UserConfigOverride, userConfigBaseline);
            string testBackup = Path.Combine(game, BackupName);
            if (Directory.Exists(testBackup))
            {
                Require(Path.GetFullPath(testBackup).StartsWith(
                        Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) +
                        Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase),
                    "自检备份目录超出隔离目录。");
                Directory.Delete(testBackup, true);
            }
        };
        string fontPath = Path.Combine(deployment.FontDirectory, FontFileName);
        try
        {
            copyGame();
            string originalConfigHash = Hash(Path.Combine(game, "configure.cfg"));
            Install(game, deployment);
            Require(Hash(Path.Combine(game, "script.bin")) == PatchedScriptHash, "自检：未装入译文。");
            Require(Hash(Path.Combine(game, "panicon.bin")) == PatchedSystemHash,
                "自检：未装入姓名与字号资源。");
            Require(RegistryFont(deployment) == fontPath, "自检：字体注册错误。");
            Require(FontKeyValue(ConfigLines(File.ReadAllBytes(deployment.UserConfigOverride)), "Face") ==
                    FontFamily, "自检：未配置游戏实际读取的字体。");
            Require(FontKeyValue(ConfigLines(ReadSmallConfig(
                        deployment.UserConfigOverride)), "DialogueSize") ==
                       RecommendedDialogueSize.ToString() &&
                 ReadRecord(Path.Combine(game, ManifestName)).DialogueSize ==
                       RecommendedDialogueSize,
                "自检：首次安装没有采用推荐字号。");
            // The install must not leave any DLL in the game directory.
            Require(Directory.GetFiles(game, "*.dll").Length == 0, "自检：出现 DLL。");
            // Running the normal installer again must be a no-op rather than
            // replacing already-patched game files.
            Install(game, deployment);
            Uninstall(game, deployment);
            Require(Hash(Path.Combine(game, "script.bin")) == OriginalScriptHash &&
                    Hash(Path.Combine(game, "panicon.bin")) == OriginalSystemHash &&
                    Hash(Path.Combine(game, "configure.cfg")) == originalConfigHash,
                "自检：未恢复原件。");
            Require(RegistryFont(deployment) == null && !File.Exists(fontPath), "自检：字体未清理。");
            Require(File.ReadAllBytes(deployment.UserConfigOverride).SequenceEqual(userConfigBaseline),
                "自检：用户配置未精确恢复。");
            tests.Add("new font install, GDI Shift-JIS selection, repeated install and exact uninstall");

            // Existing identical user install must be preserved.
            copyGame();
            // A matching font already placed and registered by the user is reused, so Install
            // records neither as created and Uninstall keeps both. The font stays loaded from that
            // install, so it is unloaded here by hand.
            Directory.CreateDirectory(deployment.FontDirectory);
            File.Copy(Path.Combine(Package, "_tl", "PaniconProxy.ttf"), fontPath);
            SetRegistryFont(deployment, fontPath);
            Install(game, deployment);
            Uninstall(game, deployment);
            Require(File.Exists(fontPath) && RegistryFont(deployment) == fontPath,
                "自检：删除了原有字体。");
            RemoveFontResourceEx(fontPath, deployment.FontFlags, IntPtr.Zero);
            tests.Add("existing matching font preserved on install and uninstall");

            // Different existing user font/version is not overwritten.
            copyGame();
            // The registration from the previous case still points at fontPath, so Install
            // resolves the path through it, finds a different hash, and rejects before backing up
            // or writing anything.
            File.WriteAllBytes(fontPath, new byte[] { 1, 2, 3 });
            bool rejected = false;
            try { Install(game, deployment); }
            catch (InvalidOperationException) { rejected = true; }
            Require(rejected && Hash(Path.Combine(game, "script.bin")) == OriginalScriptHash &&
                    Hash(Path.Combine(game, "configure.cfg")) == originalConfigHash,
                "自检：字体冲突未拒绝。");
            File.Delete(fontPath);
            RemoveRegistryFont(deployment, fontPath);
            tests.Add("different font rejected before game mutation");

            // No game file or new font remains after a write failure.
            copyGame();
            // The injected IOException is caught by Install's catch and rethrown as
            // InvalidOperationException once the rollback finishes.
            deployment.FailAfterConfig = true;
            rejected = false;
            try { Install(game, deployment); }
            catch (InvalidOperationException) { rejected = true; }
            deployment.FailAfterConfig = false;
            Require(rejected && Hash(Path.Combine(game, "script.bin")) == OriginalScriptHash &&
                    Hash(Path.Combine(game, "configure.cfg")) == originalConfigHash &&
                    !File.Exists(Path.Combine(game, ManifestName)),
                "自检：写入失败未恢复。");
            Require(RegistryFont(deployment) == null && !File.Exists(fontPath), "自检：失败字体未清理。");
            tests.Add("injected failure after config write restores originals, font and registry");

            // Old competing hooks and later external modifications are rejected.
            copyGame();
            File.WriteAllBytes(Path.Combine(game, "winmm.dll"), new byte[] { 1, 2 });
            rejected = false;
            try { Install(game, deployment); }
            catch (InvalidOperationException) { rejected = true; }
            Require(rejected && Hash(Path.Combine(game, "script.bin")) == OriginalScriptHash,
                "自检：旧 hook 未拒绝。");
            File.Delete(Path.Combine(game, "winmm.dll"));
            tests.Add("old UIF hook rejected without changes");

            copyGame();
            Install(game, deployment);
            byte[] patchedGameConfig = File.ReadAllBytes(Path.Combine(game, "configure.cfg"));
            // Appending to the game config makes it match neither the original nor the patched
            // hash, so Uninstall stops at its checks with the script still patched.
            File.AppendAllText(Path.Combine(game, "configure.cfg"), "\r\nExternal=1", Cp932);
            rejected = false;
            try { Uninstall(game, deployment); }
            catch (InvalidOperationException) { rejected = true; }
            Require(rejected && Hash(Path.Combine(game, "script.bin")) == PatchedScriptHash,
                "自检：卸载覆盖了外部修改。");
            // Putting the patched config back and copying the original script over by hand
            // simulates an uninstall interrupted after the script was restored. The retry must
            // accept the script as already original.
            File.WriteAllBytes(Path.Combine(game, "configure.cfg"), patchedGameConfig);
            File.Copy(Path.Combine(game, BackupName, "script.bin.orig"),
                Path.Combine(game, "script.bin"), true);
            Uninstall(game, deployment);
            Require(Hash(Path.Combine(game, "configure.cfg")) == originalConfigHash,
                "自检：中断后卸载未恢复。");
            tests.Add("external config preserved; partial uninstall can be retried");

            // Simulate an install produced before the Windows ACP dictionary
            // fix. A failed upgrade must leave the old complete pair; a retry
            // then atomically reaches the corrected pair without losing the
            // original backups, configuration or uninstall path.
            Require(Hash(legacyArchive) == PreviousScriptHash,
                "升级自检需要已知旧版脚本包。");
            copyGame();
            Install(game, deployment);
            string manifest = Path.Combine(game, ManifestName);
            var oldRecord = ReadRecord(manifest);
            // Rewriting the record and the script makes this look like an install of the previous
            // build, which routes the next Install through UpgradeScript.
            oldRecord.ScriptPatchedHash = PreviousScriptHash;
            File.Copy(legacyArchive, Path.Combine(game, "script.bin"), true);
            File.WriteAllText(manifest, Json.Serialize(oldRecord), Utf8);
            byte[] oldManifest = File.ReadAllBytes(manifest);
            deployment.FailUpgradeAfterScript = true;
            rejected = false;
            // UpgradeScript rethrows the injected IOException unchanged, so this case catches
            // IOException, not InvalidOperationException.
            try { Install(game, deployment); }
            catch (IOException) { rejected = true; }
            deployment.FailUpgradeAfterScript = false;
            Require(rejected && Hash(Path.Combine(game, "script.bin")) == PreviousScriptHash &&
                    File.ReadAllBytes(manifest).SequenceEqual(oldManifest),
                "自检：升级失败未恢复旧包及记录。");
            Install(game, deployment);
            Require(Hash(Path.Combine(game, "script.bin")) == PatchedScriptHash &&
                    ReadRecord(manifest).ScriptPatchedHash == PatchedScriptHash,
                "自检：旧包原位升级失败。");
            Uninstall(game, deployment);
            Require(Hash(Path.Combine(game, "script.bin")) == OriginalScriptHash &&
                    Hash(Path.Combine(game, "configure.cfg")) == originalConfigHash,
                "自检：升级后卸载未恢复。");
            tests.Add("legacy ACP archive upgraded in place; interrupted upgrade restores the previous archive and manifest");

            // A fresh install that fails after the user-config write must
            // restore the user config, the script and the game config.
            copyGame();
            // The user config is written before the manifest. Its rollback must return the exact
            // baseline bytes.
            deployment.FailAfterUserConfig = true;
            rejected = false;
            try { Install(game, deployment); }
            catch (InvalidOperationException) { rejected = true; }
            deployment.FailAfterUserConfig = false;
            Require(rejected && File.ReadAllBytes(
                        deployment.UserConfigOverride).SequenceEqual(userConfigBaseline) &&
                    Hash(Path.Combine(game, "script.bin")) == OriginalScriptHash &&
                    Hash(Path.Combine(game, "configure.cfg")) == originalConfigHash,
                "自检：用户配置写入失败路径未恢复全部文件。");
            tests.Add("failure after user-config write restores both config files, script and font registration");

            copyGame();
            Install(game, deployment);
            // Changing an unowned line sends Uninstall down the merge path, which must remove the
            // three owned keys and keep WindowWidth=1280 and Volume=77.
            string changed = Cp932.GetString(File.ReadAllBytes(deployment.UserConfigOverride))
                .Replace("WindowWidth=1024", "WindowWidth=1280");
            File.WriteAllText(deployment.UserConfigOverride, changed, Cp932);
            Uninstall(game, deployment);
            var restored = ConfigLines(File.ReadAllBytes(deployment.UserConfigOverride));
            Require(FontKeyValue(restored, "Face") == null && FontKeyValue(restored, "Bold") == null &&
                    FontKeyValue(restored, "DialogueSize") == null &&
                    File.ReadAllText(deployment.UserConfigOverride, Cp932)
                        .Contains("WindowWidth=1280") &&
                    File.ReadAllText(deployment.UserConfigOverride, Cp932).Contains("Volume=77"),
                "自检：卸载破坏了游戏后来保存的选项。");
            tests.Add("uninstall restores only owned font keys and preserves runtime window/audio changes");

            // Recreate an installation that predates user-config management:
            // it has the registered font and patched game resources, but the
            // user configuration has no font values. Repeating the normal
            // installer must be idempotent and must preserve the window and
            // audio selections recorded afterwards by the game.
            copyGame();
            Install(game, deployment);
            string manifestPath = Path.Combine(game, ManifestName);
            var legacyRecord = ReadRecord(manifestPath);
            // Clearing these fields makes PrepareUserConfig take its first-time branch on the next
            // Install, which must only repair and must not rewrite script.bin.
            legacyRecord.UserConfigPath = null;
            legacyRecord.UserConfigOriginalHash = null;
            legacyRecord.UserConfigPatchedHash = null;
            legacyRecord.UserConfigExisted = false;
            File.WriteAllText(manifestPath, Json.Serialize(legacyRecord), Utf8);
            File.WriteAllBytes(deployment.UserConfigOverride, userConfigBaseline);
            string repairedScriptHash = Hash(Path.Combine(game, "script.bin"));
            Install(game, deployment);
            Require(Hash(Path.Combine(game, "script.bin")) == repairedScriptHash &&
                    FontKeyValue(ConfigLines(File.ReadAllBytes(deployment.UserConfigOverride)), "Face") ==
                        FontFamily &&
                    ReadRecord(manifestPath).UserConfigPath ==
                        deployment.UserConfigOverride,
                "自检：旧安装的用户字体配置修复失败。");
            Uninstall(game, deployment);
            Require(File.ReadAllBytes(deployment.UserConfigOverride).SequenceEqual(userConfigBaseline),
                "自检：修复后的用户配置未恢复。");
            tests.Add("already-installed legacy manifest gains the actual user font configuration without rewriting script data");

            // A font-only edition has no name resources and no recorded size.
            // Repeating installation must not rewrite either script / registered
            // font and must preserve window & audio values.
            copyGame();
            Install(game, deployment);
            string legacyPath = Path.Combine(game, ManifestName);
            var legacyVersionOne = ReadRecord(legacyPath);
            legacyVersionOne.Schema = "panicon-font-install/1";
            legacyVersionOne.SystemOriginalHash = null;
            legacyVersionOne.SystemPatchedHash = null;
            legacyVersionOne.DialogueSize = null;
            // Returning panicon.bin to the original and patching the user config without a size
            // reproduces a schema /1 install, with the record pointing at that config.
            File.Copy(sourceSystem, Path.Combine(game, "panicon.bin"), true);
            byte[] legacyConfig = PatchConfig(userConfigBaseline);
            File.WriteAllBytes(deployment.UserConfigOverride, legacyConfig);
            legacyVersionOne.UserConfigPatchedHash = Hash(legacyConfig);
            File.WriteAllText(legacyPath, Json.Serialize(legacyVersionOne), Utf8);
            byte[] legacyManifest = File.ReadAllBytes(legacyPath);
            // RepairInstall fails after the user config and panicon.bin were written, so both must
            // return to their earlier bytes while the manifest stays as it was.
            deployment.FailAfterSystem = true;
            rejected = false;
            try { Install(game, deployment); }
            catch (InvalidOperationException) { rejected = true; }
            deployment.FailAfterSystem = false;
            Require(rejected && Hash(Path.Combine(game, "panicon.bin")) == OriginalSystemHash &&
                    File.ReadAllBytes(legacyPath).SequenceEqual(legacyManifest) &&
                    File.ReadAllBytes(deployment.UserConfigOverride).SequenceEqual(legacyConfig) &&
                    Hash(Path.Combine(game, "script.bin")) == PatchedScriptHash,
                "自检：姓名资源升级失败未恢复已安装版本。");
            tests.Add("legacy working patch survives injected name-resource upgrade failure with original config and manifest");

            // This time the failure comes right after the user config write, before panicon.bin is
            // touched.
            deployment.FailAfterUserConfig = true;
            rejected = false;
            try { Install(game, deployment); }
            catch (InvalidOperationException) { rejected = true; }
            deployment.FailAfterUserConfig = false;
            Require(rejected && Hash(Path.Combine(game, "panicon.bin")) == OriginalSystemHash &&
                    File.ReadAllBytes(legacyPath).SequenceEqual(legacyManifest) &&
                    File.ReadAllBytes(deployment.UserConfigOverride).SequenceEqual(legacyConfig),
                "自检：字号升级失败未回滚用户配置。");
            // The user config still equals the recorded patched hash, so PrepareUserConfig moves
            // that hash to the new bytes that include DialogueSize.
            Install(game, deployment);
            Require(Hash(Path.Combine(game, "panicon.bin")) == PatchedSystemHash &&
                    Hash(Path.Combine(game, "script.bin")) == PatchedScriptHash &&
                    ReadRecord(legacyPath).SystemOriginalHash == OriginalSystemHash &&
                    FontKeyValue(ConfigLines(ReadSmallConfig(
                        deployment.UserConfigOverride)), "DialogueSize") ==
                       RecommendedDialogueSize.ToString(),
                "自检：已有字体版升级姓名和字号失败。");
            tests.Add("legacy manifest upgrades name resources and font size; config failure rolls back before retry");

            // Every offered size must be selectable without changing the font
            // and must remain reversible even after upgrade.
            foreach (int size in new[] { RecommendedDialogueSize, 22, 24 })
            {
                // Each rerun is a repair. The user config still matches the recorded patched hash,
                // so the hash follows each new size, and the final Uninstall writes back the whole
                // baseline.
                deployment.DialogueSize = size;
                Install(game, deployment);
                Require(FontKeyValue(ConfigLines(ReadSmallConfig(
                            deployment.UserConfigOverride)), "DialogueSize") ==
                           size.ToString() &&
                        ReadRecord(legacyPath).DialogueSize == size &&
                        Hash(Path.Combine(game, "script.bin")) == PatchedScriptHash &&
                        Hash(Path.Combine(game, "panicon.bin")) == PatchedSystemHash &&
                        Hash(fontPath) == FontHash,
                    "自检：字号切换破坏资源或没有保存。");
            }
            Uninstall(game, deployment);
            Require(Hash(Path.Combine(game, "panicon.bin")) == OriginalSystemHash &&
                    Hash(Path.Combine(game, "script.bin")) == OriginalScriptHash &&
                    File.ReadAllBytes(deployment.UserConfigOverride).SequenceEqual(userConfigBaseline),
                "自检：升级与多次调整字号后卸载未恢复原件。");
            tests.Add("all 22/24/26 size choices persist without changing script/font; upgraded uninstall restores originals");

            deployment.DialogueSize = RecommendedDialogueSize;
            copyGame();
            deployment.FailAfterSystem = true;
            rejected = false;
            try { Install(game, deployment); }
            catch (InvalidOperationException) { rejected = true; }
            deployment.FailAfterSystem = false;
            Require(rejected && Hash(Path.Combine(game, "panicon.bin")) == OriginalSystemHash &&
                    Hash(Path.Combine(game, "script.bin")) == OriginalScriptHash &&
                    Hash(Path.Combine(game, "configure.cfg")) == originalConfigHash &&
                    RegistryFont(deployment) == null && !File.Exists(fontPath) &&
                    !File.Exists(Path.Combine(game, ManifestName)),
                "自检：首次安装姓名资源失败未恢复。");
            tests.Add("fresh install failure after panicon.bin write restores archives, configuration and font registration");

            copyGame();
            Install(game, deployment);
            // Appending text to panicon.bin makes it match no known hash, so both repair and
            // uninstall must refuse before touching any file.
            byte[] patchedSystem = File.ReadAllBytes(Path.Combine(game, "panicon.bin"));
            File.AppendAllText(Path.Combine(game, "panicon.bin"), "external");
            rejected = false;
            try { Install(game, deployment); }
            catch (InvalidOperationException) { rejected = true; }
            Require(rejected, "自检：修复覆盖了外部修改的 panicon.bin。");
            rejected = false;
            try { Uninstall(game, deployment); }
            catch (InvalidOperationException) { rejected = true; }
            Require(rejected && Hash(Path.Combine(game, "script.bin")) == PatchedScriptHash,
                "自检：卸载未在修改其他资源前拒绝外部 panicon.bin。");
            File.WriteAllBytes(Path.Combine(game, "panicon.bin"), patchedSystem);
            Uninstall(game, deployment);
            tests.Add("external panicon.bin modifications block repair and uninstall before modifying other files");

            // Uninstall must restore the previous font values while keeping
            // the user's later size and window edits.
            copyGame();
            // The baseline now has its own [Font] section. Install overwrites the three keys in
            // place. The user then changes DialogueSize from 26 to 22, so Uninstall keeps 22 and
            // restores Face=MS Gothic and Bold=0 from the original lines.
            userConfigBaseline = Cp932.GetBytes(
                "[Window]\r\nWindowWidth=1024\r\n[Font]\r\nDialogueSize=24\r\n" +
                "Face=MS Gothic\r\nBold=0\r\n");
            File.WriteAllBytes(deployment.UserConfigOverride, userConfigBaseline);
            Install(game, deployment);
            string sizeChanged = Cp932.GetString(File.ReadAllBytes(deployment.UserConfigOverride))
                .Replace("WindowWidth=1024", "WindowWidth=1280")
                .Replace("DialogueSize=" + RecommendedDialogueSize, "DialogueSize=22");
            File.WriteAllText(deployment.UserConfigOverride, sizeChanged, Cp932);
            Uninstall(game, deployment);
            var restoredSize = ConfigLines(ReadSmallConfig(deployment.UserConfigOverride));
            Require(FontKeyValue(restoredSize, "DialogueSize") == "22" &&
                    FontKeyValue(restoredSize, "Face") == "MS Gothic" &&
                    FontKeyValue(restoredSize, "Bold") == "0" &&
                    File.ReadAllText(deployment.UserConfigOverride, Cp932)
                        .Contains("WindowWidth=1280"),
                "自检：卸载覆盖了用户后来改的字号或没有恢复原字体。");
            tests.Add("uninstall restores previous font values while preserving a later manual size choice and window changes");

            // Written only when every scenario above passed, since any failed Require leaves the
            // try before this point.
            var report = new Dictionary<string, object>
            {
                { "schema", "panicon-font-installer-tests/1" },
                { "passed", tests },
                { "test_fonts_private", true },
                { "test_registry", registryRoot },
                { "test_user_config", deployment.UserConfigOverride },
                { "real_documents_modified", false },
                { "installer_sha256", Hash(Application.ExecutablePath) },
                { "font_sha256", FontHash },
                { "system_original_sha256", OriginalSystemHash },
                { "system_patched_sha256", PatchedSystemHash },
                { "dialogue_sizes", new[] { 22, 24, RecommendedDialogueSize } },
                { "recommended_dialogue_size", RecommendedDialogueSize },
                { "release_version", ReleaseVersion },
                { "real_game_installed", false },
                { "game_launched", false },
            };
            Directory.CreateDirectory(Path.Combine(Package, "reports"));
            File.WriteAllText(Path.Combine(Package, "reports", "installer-tests.json"),
                Json.Serialize(report), Utf8);
        }
        finally
        {
            // The font is unloaded if the file still exists. Deleting the registry tree with false
            // does not throw when the key is already gone.
            if (File.Exists(fontPath)) RemoveFontResourceEx(fontPath, deployment.FontFlags, IntPtr.Zero);
            Registry.CurrentUser.DeleteSubKeyTree(registryRoot, false);
            // Never delete a partially made directory when a new temporary
            // root could not be evaluated for the required safety boundary.
            string tempRoot = Path.GetFullPath(Path.GetTempPath())
                .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The recursive delete happens only after checking that the root really lies under the
            // temporary directory.
            Require(Path.GetFullPath(root).StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase),
                "自检目录不在临时目录范围。");
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// With no arguments it opens the window. --self-test takes an optional game directory and
    /// legacy script path. --uninstall uninstalls, and any other first argument installs. The
    /// target is the second argument, or the parent of the installer's directory. Returns 0 on
    /// success and 1 on failure.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            ShowWindow();
            return 0;
        }
        if (args[0] == "--self-test")
        {
            try
            {
                // Trailing backslashes are trimmed so DirectoryInfo.Parent is the folder holding
                // the installer's directory. The legacy script defaults to a fixed sibling folder
                // of that parent.
                SelfTest(args.Length > 1 ? args[1]
                        : new DirectoryInfo(Package.TrimEnd('\\')).Parent.FullName,
                    args.Length > 2 ? args[2]
                        : Path.Combine(new DirectoryInfo(Package.TrimEnd('\\')).Parent.FullName,
                            "PaniCon_zh_FontPatch", "script.bin"));
                return 0;
            }
            catch (Exception error)
            {
                Log(error.ToString());
                WriteLog("selftest");
                return 1;
            }
        }
        // The first argument only chooses the action. A game path given as the first argument is
        // not used as the target.
        string action = args[0] == "--uninstall" ? "uninstall" : "install";
        string target = args.Length > 1 ? args[1]
            : new DirectoryInfo(Package.TrimEnd('\\')).Parent.FullName;
        try
        {
            string output = Run(action, target, new Deployment());
            MessageBox.Show(output, "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
        catch (Exception error)
        {
            MessageBox.Show(error.Message + "\r\n日志：" + Path.Combine(Package, action + ".log"),
                "未完成", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
