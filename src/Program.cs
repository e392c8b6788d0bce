/*
 * Unpacks an embedded zip into a fresh temporary folder, checks it against a sealed SHA-256 file
 * list, and then either runs a fixture self-test that writes a JSON report or shows a per-user
 * setup window for Revit add-in versions. Install copies each selected year's payload files, a
 * generated .addin manifest, settings and a receipt, backing up and restoring what was there if
 * any step fails. Uninstall moves each owned bin folder and manifest into a staging folder and
 * moves them back on failure. OpenEmbeddedPayload must run first because it sets PayloadBase,
 * which Verify, Install and the window depend on, and Main always deletes the temporary folder at
 * the end. LastReceipt carries the newest receipt path to ReportInstallation, which passes it to a
 * method loaded from the payload DLL.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal static partial class Setup
{
    /// <summary>
    /// Endpoint written into settings.json in normal mode; StoredApi accepts only https URLs whose
    /// path ends in the same suffix.
    /// </summary>
    public const string Production = "https://www.selector.example/gp/revit/api/v1";
    /// <summary>
    /// Endpoint used when the program is started with --pilot, and by the self-test to check
    /// switching between endpoints.
    /// </summary>
    public const string Pilot = "https://staging.selector.example/gp/revit/api/v1";
    /// <summary>
    /// Lowercase hex SHA-256 that the extracted file list must match exactly; editing any line of
    /// the list means this value must change too.
    /// </summary>
    private const string ExpectedPayloadHash = "b67c6743a104e030ac94bd275d51fd38d6405f45bd8cd70e91304445b4d0b33f";
    /// <summary>
    /// Supported years. Their order sets the order of Discover results and the self-test's expected
    /// arrays, and Verify requires payload files for every entry.
    /// </summary>
    public static readonly int[] Years = new[] { 2024, 2025, 2026, 2027 };
    /// <summary>
    /// Folder holding bestanden.sha256 and the bestanden tree; it stays null until
    /// OpenEmbeddedPayload sets it, so Verify and Payload cannot be used before that.
    /// </summary>
    private static string PayloadBase;
    /// <summary>
    /// Folder created for this run's extraction; CloseEmbeddedPayload deletes it, and null means
    /// there is nothing to clean up.
    /// </summary>
    private static string TemporaryPayload;
    /// <summary>
    /// Set only after an Install or Uninstall fully succeeds, so a failed run leaves the previous
    /// receipt path in place, which the self-test relies on.
    /// </summary>
    private static string LastReceipt;
    /// <summary>
    /// Read once when the type initializes, and later changed by the language combo box.
    /// </summary>
    private static bool English = ReadLanguage();
    /// <summary>
    /// Every user-facing message passes both texts; the current English flag picks one at call
    /// time.
    /// </summary>
    private static string L(string nl, string en) => English ? en : nl;
    private static string LanguageFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GPQuabenia", "Revit", "ui-language.json");
    /// <summary>
    /// Returns true only when the stored "language" value is "en"; a missing file, bad JSON or
    /// missing key falls back to the UI culture, where any language other than Dutch gives English.
    /// </summary>
    private static bool ReadLanguage()
    {
        try { return new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(LanguageFile))["language"] == "en"; }
        catch { return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "nl"; }
    }

    /// <summary>
    /// Writes the preference as hand-built JSON in the same shape ReadLanguage expects; failures
    /// are ignored so switching language never fails.
    /// </summary>
    private static void SaveLanguage()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LanguageFile));
            File.WriteAllText(LanguageFile, "{\"language\":\"" + (English ? "en" : "nl") + "\"}");
        }
        catch (IOException)
        {
            // The selected language is only a preference.
        }
        catch (UnauthorizedAccessException)
        {
            // The selected language is only a preference.
        }
    }
    /// <summary>
    /// Root for every relative path in the file list; Verify resolves manifest entries against it
    /// and WithClient loads assemblies from it.
    /// </summary>
    private static string Payload => Path.Combine(PayloadBase, "bestanden");

    /// <summary>
    /// Extracts the embedded archive into a new temporary folder, enforcing entry count, name, path
    /// and size limits, then runs Verify so a bad payload is refused before any user interface or
    /// install step.
    /// </summary>
    private static void OpenEmbeddedPayload()
    {
        // A null stream means the resource is absent from the executable, which is reported as an
        // incomplete download.
        using (var embedded = Assembly.GetExecutingAssembly().GetManifestResourceStream("GPQuabenia.Payload.zip"))
        {
            if (embedded == null)
            {
                throw new InvalidOperationException(L("Het installatiebestand is onvolledig. Download het opnieuw.", "The installer is incomplete. Download it again."));
            }

            // The "N" GUID format gives 32 hex digits with no dashes; the fixed prefix is what
            // CloseEmbeddedPayload checks before deleting.
            TemporaryPayload = Path.Combine(Path.GetTempPath(), "GPQuabenia-Setup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(TemporaryPayload);
            // Set before extraction so Verify at the end reads the files just written.
            PayloadBase = TemporaryPayload;
            // The trailing separator stops a sibling folder whose name merely begins with the same
            // characters from passing the StartsWith check.
            var rootWithSeparator = Path.GetFullPath(TemporaryPayload) + Path.DirectorySeparatorChar;
            using (var archive = new ZipArchive(embedded, ZipArchiveMode.Read))
            {
                if (archive.Entries.Count > 256)
                {
                    throw new InvalidOperationException(L("Ongeldige ingebouwde bestandslijst.", "Invalid embedded file list."));
                }

                long totalBytes = 0;
                foreach (var entry in archive.Entries)
                {
                    // Zip entry names use forward slashes; converting them lets the prefix checks
                    // and Path.Combine work with Windows separators.
                    var relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                    // Only the file list itself and entries under bestanden\ are allowed; the
                    // ordinal comparison is case-sensitive.
                    if (relative != "bestanden.sha256" && !relative.StartsWith("bestanden" + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException(L("Ongeldig ingebouwd bestand.", "Invalid embedded file."));
                    }
                    var target = Path.GetFullPath(Path.Combine(TemporaryPayload, relative));
                    // The limits are 25 MiB per entry and 128 MiB in total, counted from the
                    // declared uncompressed length. The total grows only after the path and
                    // per-entry checks pass; for example, seven 20 MiB entries reach 140 MiB and
                    // the seventh is refused.
                    if (!target.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase) || entry.Length > 26214400 || (totalBytes += entry.Length) > 134217728)
                    {
                        throw new InvalidOperationException(L("Ongeldig ingebouwd bestandspad of bestandsgrootte.", "Invalid embedded file path or size."));
                    }
                    // Entries whose Name is empty are directory entries (their full name ends in a
                    // slash), so only the folder is created.
                    if (entry.Name.Length == 0)
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (var source = entry.Open())
                    using (var destination = new FileStream(target, FileMode.CreateNew))
                    {
                        source.CopyTo(destination);
                    }
                }
            }
            // Any exception from here or above reaches Main, whose finally block still removes the
            // partly filled folder.
            Verify();
        }
    }

    /// <summary>
    /// Deletes the extraction folder only when its full path lies directly in the system temp
    /// folder under the expected prefix; delete errors are ignored so the exit code is unchanged.
    /// </summary>
    private static void CloseEmbeddedPayload()
    {
        if (TemporaryPayload == null)
        {
            return;
        }

        var target = Path.GetFullPath(TemporaryPayload);
        var temporaryRoot = Path.GetFullPath(Path.GetTempPath());
        // Normalizes the temp root to end with one separator so the prefix comparison below has a
        // consistent form.
        if (!temporaryRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
        {
            temporaryRoot += Path.DirectorySeparatorChar;
        }
        if (!target.StartsWith(temporaryRoot + "GPQuabenia-Setup-", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        try
        {
            Directory.Delete(target, true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Produces 64 lowercase hex characters with no dashes, the same form used in the file list and
    /// in the expected seal.
    /// </summary>
    private static string Hash(string file)
    {
        using (var hash = SHA256.Create())
        using (var stream = File.OpenRead(file))
        {
            return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Checks the seal, then reads each list line as a hash, a space and a relative path. It
    /// returns a case-insensitive map from relative path to full extracted path and throws on a
    /// malformed line, an escaping or repeated path, a missing or changed file, or a year lacking
    /// its DLL or parameters file.
    /// </summary>
    public static Dictionary<string, string> Verify()
    {
        var manifest = Path.Combine(PayloadBase, "bestanden.sha256");
        // The seal is checked before any line is trusted, so an altered list can neither add nor
        // drop files.
        VerifySeal(manifest);
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in File.ReadAllLines(manifest))
        {
            // Splitting into at most two parts keeps any spaces inside the path; a blank line
            // yields no parts and is rejected below.
            var parts = line.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2 || parts[0].Length != 64)
            {
                throw new Exception(L("Ongeldige bestandslijst. Pak de volledige download opnieuw uit.", "Invalid file list. Extract the complete download again."));
            }
            var relative = parts[1].Replace('/', Path.DirectorySeparatorChar);
            var target = Path.GetFullPath(Path.Combine(Payload, relative));
            // A path that resolves outside bestanden\ (for example through "..") or repeats an
            // earlier entry ignoring case is rejected.
            if (!target.StartsWith(Path.GetFullPath(Payload) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !files.TryAddCompat(relative, target))
            {
                throw new Exception(L("Ongeldige bestandsnaam.", "Invalid file name."));
            }
            if (!File.Exists(target) || Hash(target) != parts[0])
            {
                throw new Exception(L("Bestand ontbreekt of is veranderd: ", "A file is missing or has changed: ") + relative + L(". Download het pakket opnieuw.", ". Download the package again."));
            }
        }
        // Install and CurrentVersions rely on every supported year having both its selector DLL
        // and its parameters file.
        foreach (var year in Years)
        {
            if (!files.ContainsKey(Path.Combine("versions", year.ToString(), "GPQuabenia.RevitSelector.dll"))
                || !files.ContainsKey(Path.Combine("versions", year.ToString(), "ELMERIA-Instance-Parameters.txt")))
            {
                throw new Exception(L("Het installatiepakket is onvolledig voor Revit ", "The installation package is incomplete for Revit ") + year + ".");
            }
        }
        return files;
    }

    private static void VerifySeal(string file)
    {
        if (Hash(file) != ExpectedPayloadHash)
        {
            throw new Exception(L("De bestandslijst is gewijzigd. Download het volledige originele pakket opnieuw.", "The file list has changed. Download the complete original package again."));
        }
    }

    /// <summary>
    /// Adds the pair and returns true, or returns false without throwing when the key already
    /// exists under the dictionary's comparer.
    /// </summary>
    private static bool TryAddCompat(this Dictionary<string, string> d, string key, string value)
    {
        if (d.ContainsKey(key))
        {
            return false;
        }
        d.Add(key, value);
        return true;
    }

    /// <summary>
    /// A year counts as found when any candidate folder contains both Revit.exe and RevitAPI.dll.
    /// Candidates are the default Program Files folder plus the install-location registry values
    /// from both registry views; the parameters let the self-test use a fixture folder without the
    /// registry, where folders for 2024 and 2027 give [2024, 2027].
    /// </summary>
    public static int[] Discover(string programFiles = null, bool readRegistry = true)
    {
        var discovered = new List<int>();
        programFiles = programFiles ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        foreach (var year in Years)
        {
            var candidates = new List<string> { Path.Combine(programFiles, "Autodesk", "Revit " + year) };
            if (readRegistry)
            {
                // Each registry view is opened and disposed per pass; OpenSubKey returns null when
                // that year's key is absent in a view.
                foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                using (var local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var product = local.OpenSubKey(@"SOFTWARE\Autodesk\Revit\Autodesk Revit " + year))
                {
                    if (product != null)
                    {
                        foreach (var name in new[] { "InstallationLocation", "InstallLocation" })
                        {
                            var value = product.GetValue(name) as string;
                            if (!string.IsNullOrWhiteSpace(value)) candidates.Add(value);
                        }
                    }
                }
            }
            if (candidates.Any(path => File.Exists(Path.Combine(path, "Revit.exe")) && File.Exists(Path.Combine(path, "RevitAPI.dll"))))
            {
                discovered.Add(year);
            }
        }
        return discovered.ToArray();
    }

    /// <summary>
    /// Validates the selection, re-verifies the payload and builds the full set of target files in
    /// memory before writing any of them. Each write is read back and compared, and any failure
    /// restores every target to its earlier bytes or deletes it if it did not exist. fixture skips
    /// the running-Revit and discovery checks; injectedFailure throws right after the parameters
    /// file is written, to exercise the rollback.
    /// </summary>
    public static void Install(string local, string roaming, string api, bool fixture, bool injectedFailure, int[] selected = null)
    {
        if (!fixture && Process.GetProcessesByName("Revit").Length > 0)
        {
            throw new Exception(L("Sluit Revit eerst. Het geopende project wordt niet gewijzigd.", "Close Revit first. The open project will not be changed."));
        }
        // With no explicit selection, fixture mode takes every supported year and normal mode
        // takes every discovered one.
        selected = selected ?? (fixture ? Years : Discover());
        // Rejects empty, duplicate or unsupported selections: [2024, 2024] has one distinct value
        // against a length of two, and [2028] is not in Years.
        if (selected.Length == 0 || selected.Distinct().Count() != selected.Length || selected.Any(y => !Years.Contains(y)))
        {
            throw new Exception(L("Kies een geïnstalleerde volledige Revit-versie van 2024 tot en met 2027.", "Choose an installed full Revit version from 2024 through 2027."));
        }
        // Outside fixture mode each chosen year must still be discovered at this moment, not only
        // when the window opened.
        if (!fixture && selected.Except(Discover()).Any())
        {
            throw new Exception(L("Een gekozen Revit-versie is niet geïnstalleerd.", "A selected Revit version is not installed."));
        }
        // Hashes are checked again just before copying, so payload files changed since startup are
        // refused.
        var payload = Verify();
        var expected = new Dictionary<string, byte[]>();
        var visibleRoot = Path.Combine(local, "GPQuabenia", "Revit");
        foreach (var version in selected)
        {
            // The trailing separator keeps one year's prefix from matching another;
            // "versions\2024\GPQuabenia.RevitSelector.dll" maps to
            // bin\2024\GPQuabenia.RevitSelector.dll, with any subfolders kept.
            var prefix = Path.Combine("versions", version.ToString()) + Path.DirectorySeparatorChar;
            var bin = Path.Combine(visibleRoot, "bin", version.ToString());
            foreach (var file in payload.Where(p => p.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            {
                // Bytes are read now so the write phase copies from memory; a repeated target path
                // throws before anything is written.
                expected.Add(Path.Combine(bin, file.Key.Substring(prefix.Length)), File.ReadAllBytes(file.Value));
            }
            // The manifest points Revit at this year's DLL by absolute, XML-escaped path; the
            // AddInId and Assembly values are exactly what OwnManifest later checks to recognize
            // the registration as its own.
            var manifest = "<?xml version=\"1.0\" encoding=\"utf-8\"?><RevitAddIns><AddIn Type=\"Application\"><Name>ELMERIA Quabenia Duct Selector</Name><Assembly>" + SecurityElement.Escape(Path.Combine(bin, "GPQuabenia.RevitSelector.dll")) + "</Assembly><AddInId>74a30995-32ef-40da-91a0-c26e0ec4d328</AddInId><FullClassName>GPQuabenia.RevitSelector.App</FullClassName><VendorId>GPTL</VendorId><VendorDescription>ELMERIA Quabenia Luchtbehandeling B.V.</VendorDescription></AddIn></RevitAddIns>";
            expected.Add(Path.Combine(roaming, "Autodesk", "Revit", "Addins", version.ToString(), "GPQuabeniaSelector.addin"), Encoding.UTF8.GetBytes(manifest));
        }
        // Escapes backslashes and quotes so Windows paths and the API address fit inside the
        // hand-built JSON strings below.
        Func<string, string> json = value => value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        // settings.json is replaced as a whole, with the endpoint, a fixed connection mode and the
        // family cache folder under the install root.
        expected.Add(Path.Combine(visibleRoot, "settings.json"), Encoding.UTF8.GetBytes("{\"api_url\":\"" + json(api) + "\",\"connection_mode\":\"automatic_installation\",\"family_cache\":\"" + json(Path.Combine(visibleRoot, "families")) + "\"}"));
        var installEventId = Guid.NewGuid().ToString("D");
        var receiptPath = Path.Combine(visibleRoot, "installation-receipts", installEventId + ".json");
        // The receipt is one of the targets, so a rollback deletes it again and no receipt
        // survives a failed install.
        expected.Add(receiptPath, Encoding.UTF8.GetBytes("{\"event_id\":\"" + installEventId + "\",\"client_version\":\"1.8.0\",\"api_url\":\"" + json(api) + "\",\"installed_at\":\"" + DateTime.UtcNow.ToString("o") + "\",\"revit_versions\":[" + string.Join(",", selected) + "]}"));
        // A timestamp plus eight hex digits from a GUID keeps backup folder names unique across
        // runs.
        var backup = Path.Combine(visibleRoot, "installatie-backups", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        var originals = new Dictionary<string, byte[]>();
        // Snapshots every target before the first write; null marks a file that did not exist,
        // which rollback deletes rather than rewrites.
        foreach (var path in expected.Keys) originals[path] = File.Exists(path) ? File.ReadAllBytes(path) : null;
        Directory.CreateDirectory(backup);
        var changed = 0;
        try
        {
            foreach (var pair in expected)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(pair.Key));
                // Only files that existed are backed up. The running counter prefix keeps
                // same-named files from different years, such as each year's manifest, from
                // overwriting each other in the backup folder.
                if (originals[pair.Key] != null) File.WriteAllBytes(Path.Combine(backup, changed++ + "-" + Path.GetFileName(pair.Key)), originals[pair.Key]);
                File.WriteAllBytes(pair.Key, pair.Value);
                // Reading the file back catches a write that did not store the expected bytes.
                if (!File.ReadAllBytes(pair.Key).SequenceEqual(pair.Value)) throw new Exception(L("Het gekopieerde bestand kon niet worden gecontroleerd.", "The copied file could not be verified."));
                if (injectedFailure && pair.Key.EndsWith("ELMERIA-Instance-Parameters.txt")) throw new IOException("Test van herstel na onderbroken installatie.");
            }
            // The summary of target paths is written only after every file succeeds.
            File.WriteAllText(Path.Combine(backup, "overzicht.txt"), string.Join(Environment.NewLine, originals.Keys), Encoding.UTF8);
            LastReceipt = receiptPath;
        }
        catch
        {
            // Rollback covers every target, including ones not reached yet, which are rewritten
            // with their own earlier bytes or left absent; folders created on the way and the
            // backup folder remain.
            foreach (var original in originals)
            {
                if (original.Value != null) File.WriteAllBytes(original.Key, original.Value);
                else if (File.Exists(original.Key)) File.Delete(original.Key);
            }
            throw;
        }
    }

    /// <summary>
    /// Returns the normalized target only when it lies strictly inside root. It walks from the
    /// target up to the root itself and throws if any existing file or folder on that chain is a
    /// reparse point such as a symbolic link or junction; root\..\outside, for example, resolves
    /// outside and is refused.
    /// </summary>
    private static string SafeTarget(string root, string target)
    {
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        target = Path.GetFullPath(target);
        if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException(L("Ongeldig verwijderpad.", "Invalid uninstall path."));
        }
        for (var cursor = target; cursor != null && cursor.Length >= root.Length; cursor = Path.GetDirectoryName(cursor))
        {
            if ((File.Exists(cursor) || Directory.Exists(cursor)) && (File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException(L("Verwijderen via een bestandskoppeling is niet toegestaan.", "Uninstalling through a file link is not allowed."));
            }
        }
        return target;
    }

    /// <summary>
    /// Applies SafeTarget to the folder and, recursively, to every file and subfolder beneath it,
    /// so no link anywhere in the tree escapes the check; a missing folder passes after its own
    /// path check.
    /// </summary>
    private static void CheckTree(string root, string directory)
    {
        SafeTarget(root, directory);
        if (!Directory.Exists(directory)) return;
        foreach (var file in Directory.GetFiles(directory)) SafeTarget(root, file);
        foreach (var child in Directory.GetDirectories(directory)) CheckTree(root, child);
    }

    /// <summary>
    /// Returns true only when the first AddIn node carries the installer's fixed AddInId and an
    /// Assembly path equal, ignoring case after normalization, to the expected DLL. Missing nodes
    /// give false and malformed XML throws XmlException; the null resolver stops external resources
    /// from being fetched while loading.
    /// </summary>
    private static bool OwnManifest(string manifest, string assembly)
    {
        var document = new System.Xml.XmlDocument { XmlResolver = null };
        document.Load(manifest);
        var addIn = document.SelectSingleNode("/RevitAddIns/AddIn");
        var idNode = addIn == null ? null : addIn.SelectSingleNode("AddInId");
        var assemblyNode = addIn == null ? null : addIn.SelectSingleNode("Assembly");
        var id = idNode == null ? null : idNode.InnerText;
        var recorded = assemblyNode == null ? null : assemblyNode.InnerText;
        return id == "74a30995-32ef-40da-91a0-c26e0ec4d328"
            && !string.IsNullOrWhiteSpace(recorded)
            && string.Equals(Path.GetFullPath(recorded), Path.GetFullPath(assembly), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A year counts as installed if either its manifest or its bin folder exists, so partly
    /// installed or partly removed years still enable Uninstall and the update action.
    /// </summary>
    public static int[] InstalledVersions(string local, string roaming)
    {
        return Years.Where(year =>
            File.Exists(Path.Combine(roaming, "Autodesk", "Revit", "Addins", year.ToString(), "GPQuabeniaSelector.addin")) ||
            Directory.Exists(Path.Combine(local, "GPQuabenia", "Revit", "bin", year.ToString()))).ToArray();
    }

    /// <summary>
    /// A year is current only when its manifest is the installer's own and points at this bin
    /// folder, and every payload file for that year is present with the same hash; extra files in
    /// bin are ignored. Verify runs first and its exceptions are not caught here, while IO, XML and
    /// access errors for one year only mark that year as not current.
    /// </summary>
    public static int[] CurrentVersions(string local, string roaming)
    {
        var payload = Verify();
        return Years.Where(year =>
        {
            try
            {
                var bin = Path.Combine(local, "GPQuabenia", "Revit", "bin", year.ToString());
                var manifest = Path.Combine(roaming, "Autodesk", "Revit", "Addins", year.ToString(), "GPQuabeniaSelector.addin");
                if (!File.Exists(manifest) || !OwnManifest(manifest, Path.Combine(bin, "GPQuabenia.RevitSelector.dll")))
                {
                    return false;
                }
                var prefix = Path.Combine("versions", year.ToString()) + Path.DirectorySeparatorChar;
                return payload.Where(pair => pair.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    .All(pair =>
                    {
                        var installed = Path.Combine(bin, pair.Key.Substring(prefix.Length));
                        return File.Exists(installed) && Hash(installed) == Hash(pair.Value);
                    });
            }
            catch (IOException)
            {
                return false;
            }
            catch (System.Xml.XmlException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }).ToArray();
    }

    /// <summary>
    /// The checklist is shown only for two or more found versions; a single version is selected
    /// without a choice and none shows no list.
    /// </summary>
    public static bool ShowVersionChoice(int[] discovered) { return discovered.Length > 1; }

    /// <summary>
    /// Install while a selected version is not installed yet, update when every selected version
    /// is installed but one is not current, and no action (null) when nothing is selected or every
    /// selected version is current.
    /// </summary>
    public static string InstallationAction(int[] selected, int[] installed, int[] current)
    {
        // For selected [2024, 2027], installed [2024] and current [2024], 2027 is neither current
        // nor installed, so the result is "Installeren". The Dutch words serve as action keys that
        // RefreshActions maps to localized button text.
        if (selected.Length == 0 || selected.All(current.Contains)) return null;
        return selected.All(installed.Contains) ? "Bijwerken" : "Installeren";
    }

    /// <summary>
    /// Returns the endpoint stored in settings.json when it is an absolute https URL ending in the
    /// API path suffix, with any trailing slash removed; files over 64 KiB, missing keys,
    /// unreadable files or any other error give the fallback.
    /// </summary>
    private static string StoredApi(string local, string fallback)
    {
        try
        {
            var settings = Path.Combine(local, "GPQuabenia", "Revit", "settings.json");
            if (new FileInfo(settings).Length > 65536) return fallback;
            var value = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(settings));
            var api = value["api_url"] as string;
            Uri uri;
            return Uri.TryCreate(api, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.AbsolutePath.TrimEnd('/').EndsWith("/gp/revit/api/v1") ? api.TrimEnd('/') : fallback;
        }
        catch (Exception)
        {
            return fallback;
        }
    }

    /// <summary>
    /// Returns false without writing a receipt when no year is installed. All years are checked for
    /// links and foreign manifests before anything moves; then bin folders and manifests move into
    /// a staging folder and a receipt is written, and any failure moves everything back and
    /// rethrows. Only bin\&lt;year&gt; folders and this installer's manifests move, so settings,
    /// other user files and other add-ins' manifests stay where they are.
    /// </summary>
    public static bool Uninstall(string local, string roaming, string api, bool fixture, bool injectedFailure)
    {
        if (!fixture && Process.GetProcessesByName("Revit").Length > 0)
        {
            throw new Exception(L("Sluit Revit eerst.", "Close Revit first."));
        }
        var installed = InstalledVersions(local, roaming);
        if (installed.Length == 0)
        {
            return false;
        }
        // Full paths are needed because SafeTarget compares normalized strings.
        var visibleRoot = Path.GetFullPath(Path.Combine(local, "GPQuabenia", "Revit"));
        var addinRoot = Path.GetFullPath(Path.Combine(roaming, "Autodesk", "Revit", "Addins"));
        // The staging folder sits inside the install root under a fresh GUID, so Directory.Move
        // stays on the same volume and never meets an existing folder.
        var staging = SafeTarget(visibleRoot, Path.Combine(visibleRoot, "uninstall-staging", Guid.NewGuid().ToString("N")));
        var binMoves = new Dictionary<string, string>();
        var addinMoves = new Dictionary<string, string>();
        foreach (var year in installed)
        {
            var bin = SafeTarget(visibleRoot, Path.Combine(visibleRoot, "bin", year.ToString()));
            // The whole bin tree is checked for links before it is moved, not only its top folder.
            CheckTree(visibleRoot, bin);
            var manifest = SafeTarget(addinRoot, Path.Combine(addinRoot, year.ToString(), "GPQuabeniaSelector.addin"));
            // A manifest that exists but is not this installer's stops the uninstall before any
            // move; a missing manifest is allowed, so a bin-only partial install can still be
            // removed.
            if (File.Exists(manifest) && !OwnManifest(manifest, Path.Combine(bin, "GPQuabenia.RevitSelector.dll")))
            {
                throw new IOException(L("De bestaande ELMERIA Quabenia registratie is van een andere installatie. Er is niets verwijderd.", "The existing ELMERIA Quabenia registration belongs to another installation. Nothing was removed."));
            }
            if (Directory.Exists(bin)) binMoves.Add(bin, Path.Combine(staging, year.ToString()));
            // Bins go to staging\<year> and manifests to staging\<year>.addin, so the two kinds
            // never collide.
            if (File.Exists(manifest)) addinMoves.Add(manifest, Path.Combine(staging, year + ".addin"));
        }
        var eventId = Guid.NewGuid().ToString("D");
        // The receipt path is computed and checked before anything moves, so a bad path fails
        // while nothing has changed yet.
        var receiptPath = SafeTarget(visibleRoot, Path.Combine(visibleRoot, "installation-receipts", eventId + ".json"));
        Directory.CreateDirectory(staging);
        try
        {
            foreach (var move in binMoves) Directory.Move(move.Key, move.Value);
            foreach (var move in addinMoves) File.Move(move.Key, move.Value);
            if (injectedFailure) throw new IOException("Test van herstel na onderbroken verwijdering.");
            Directory.CreateDirectory(Path.GetDirectoryName(receiptPath));
            // The receipt lists the years that were installed at the start and marks the event as
            // uninstall_completed.
            File.WriteAllText(receiptPath, new JavaScriptSerializer().Serialize(new { event_id = eventId, event_type = "uninstall_completed", client_version = "1.8.0", api_url = api, uninstalled_at = DateTime.UtcNow.ToString("o"), revit_versions = installed }), Encoding.UTF8);
            LastReceipt = receiptPath;
        }
        catch
        {
            // Undo runs in reverse: the receipt first, then manifests, then bins, each only if its
            // staged copy exists, so moves that never happened are skipped.
            if (File.Exists(receiptPath)) File.Delete(receiptPath);
            foreach (var move in addinMoves) if (File.Exists(move.Value)) File.Move(move.Value, move.Key);
            foreach (var move in binMoves) if (Directory.Exists(move.Value)) Directory.Move(move.Value, move.Key);
            throw;
        }
        // The staging tree is checked for links again before the recursive delete; if cleanup
        // fails, the folder stays but the uninstall still reports success.
        try { CheckTree(visibleRoot, staging); Directory.Delete(staging, true); }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        return true;
    }

    /// <summary>
    /// Loads the selector DLL from the 2024 payload folder, resolves its dependencies from that
    /// same folder through a temporary AssemblyResolve handler, calls its static
    /// DependencyBootstrap.Initialize, then returns the action's result. A missing type throws
    /// because GetType is called with throwOnError true, and the handler is always removed in
    /// finally.
    /// </summary>
    private static T WithClient<T>(Func<Assembly, T> action)
    {
        ResolveEventHandler resolver = (s, args) =>
        {
            var path = Path.Combine(Payload, "versions", "2024", new AssemblyName(args.Name).Name + ".dll");
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        };
        try
        {
            AppDomain.CurrentDomain.AssemblyResolve += resolver;
            var dll = Assembly.LoadFrom(Path.Combine(Payload, "versions", "2024", "GPQuabenia.RevitSelector.dll"));
            dll.GetType("GPQuabenia.RevitSelector.DependencyBootstrap", true).GetMethod("Initialize").Invoke(null, null);
            return action(dll);
        }
        finally
        {
            AppDomain.CurrentDomain.AssemblyResolve -= resolver;
        }
    }

    /// <summary>
    /// The receipt path is captured on the calling thread before the task starts, so a later
    /// Install or Uninstall cannot change which receipt is reported. The client's
    /// ReportInstallation returns whether it sent the receipt, and only then is the file deleted;
    /// every exception is swallowed, so the returned task never faults.
    /// </summary>
    private static Task ReportInstallation(string api)
    {
        string receipt = LastReceipt;
        return Task.Run(() =>
        {
            try
            {
                var sent = WithClient(dll => (bool)dll.GetType("GPQuabenia.RevitSelector.TelemetryQueue", true).GetMethod("ReportInstallation").Invoke(null, new object[] { api, receipt }));
                if (sent && File.Exists(receipt)) File.Delete(receipt);
            }
            catch (Exception) { }
        });
    }

    /// <summary>
    /// Windows Forms and MessageBox need a single-threaded apartment on the main thread.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // The payload is extracted and verified before Run, so both the self-test and the
            // window work only with a checked payload.
            OpenEmbeddedPayload();
            return Run(args);
        }
        catch (Exception caught)
        {
            // In self-test mode a failure goes into the requested report file instead of a dialog,
            // and the process still exits with 1.
            if (args.Length == 2 && args[0] == "--self-test")
            {
                // Double quotes in the message become apostrophes so the hand-built JSON string
                // stays well formed.
                File.WriteAllText(args[1], "{\"passed\":false,\"error\":\"" + caught.Message.Replace("\"", "'") + "\"}");
            }
            else
            {
                MessageBox.Show(caught.Message, L("ELMERIA Quabenia installatie", "ELMERIA Quabenia installation"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return 1;
        }
        finally
        {
            // Runs after success, failure and the end of the window's message loop alike.
            CloseEmbeddedPayload();
        }
    }

    /// <summary>
    /// With exactly "--self-test &lt;report path&gt;", runs every fixture check against throwaway
    /// folders and writes a JSON pass or fail report; otherwise it opens the setup window and
    /// returns 0 when it closes.
    /// </summary>
    private static int Run(string[] args)
    {
        if (args.Length == 2 && args[0] == "--self-test")
        {
            // Separate Local and Roaming folders under a fresh temp folder stand in for the user's
            // real app-data folders, and fixture mode skips the running-Revit and discovery
            // checks.
            var temp = Path.Combine(Path.GetTempPath(), "GPQuabenia-installer-test-" + Guid.NewGuid().ToString("N"));
            var local = Path.Combine(temp, "Local");
            var roaming = Path.Combine(temp, "Roaming");
            try
            {
                // The executable must be built for .NET Framework 4.8, read from its own
                // TargetFramework attribute.
                var framework = (TargetFrameworkAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(TargetFrameworkAttribute), false).Single();
                if (framework.FrameworkName != ".NETFramework,Version=v4.8") throw new Exception("Verouderde installer-runtime.");
                Verify();
                // The first fixture install writes all supported years with the production
                // endpoint; later checks build on this state.
                Install(local, roaming, Production, true, false);
                var installed = Path.Combine(local, "GPQuabenia", "Revit");
                var changedManifest = Path.Combine(temp, "altered-manifest.txt");
                File.WriteAllText(changedManifest, "changed manifest");
                var sealRejected = false;
                // A file with other content must fail the seal check.
                try { VerifySeal(changedManifest); } catch (Exception) { sealRejected = true; }
                if (!sealRejected) throw new Exception("Gewijzigde bestandslijst niet geweigerd.");
                var payloadDll = Path.Combine(Payload, "versions", "2024", "GPQuabenia.RevitSelector.dll");
                var originalDll = File.ReadAllBytes(payloadDll);
                File.WriteAllText(payloadDll, "changed payload");
                var payloadRejected = false;
                // The payload DLL is altered briefly so Verify must throw, and the finally block
                // restores it before any later check needs it.
                try { Verify(); } catch (Exception) { payloadRejected = true; } finally { File.WriteAllBytes(payloadDll, originalDll); }
                if (!payloadRejected) throw new Exception("Gewijzigde payload niet geweigerd.");

                // Files the installer never writes are placed inside the install root to prove
                // that rollback, upgrades and uninstall leave them untouched.
                var extraUserFile = Path.Combine(installed, "connections", "fixture-origin.bin");
                Directory.CreateDirectory(Path.GetDirectoryName(extraUserFile));
                File.WriteAllText(extraUserFile, "test-only-secret");
                var selectorInputs = Path.Combine(installed, "selector-inputs.json");
                File.WriteAllText(selectorInputs, "fixture-inputs");
                var originalSettings = File.ReadAllBytes(Path.Combine(installed, "settings.json"));
                var rejected = false;
                // The simulated failure after the parameters file must surface as an IOException
                // and leave settings.json and the extra files exactly as before.
                try { Install(local, roaming, Pilot, true, true); }
                catch (IOException) { rejected = true; }
                if (!rejected || !File.ReadAllBytes(Path.Combine(installed, "settings.json")).SequenceEqual(originalSettings) || File.ReadAllText(extraUserFile) != "test-only-secret" || File.ReadAllText(selectorInputs) != "fixture-inputs")
                    throw new Exception("Herstelcontrole mislukt.");
                // Switching to pilot and back must rewrite settings.json with each endpoint in
                // turn while keeping the extra files.
                Install(local, roaming, Pilot, true, false);
                if (!File.ReadAllText(Path.Combine(installed, "settings.json")).Contains(Pilot)) throw new Exception("Testomgeving niet ingesteld.");
                Install(local, roaming, Production, true, false);
                if (!File.ReadAllText(Path.Combine(installed, "settings.json")).Contains(Production) || File.ReadAllText(extraUserFile) != "test-only-secret" || File.ReadAllText(selectorInputs) != "fixture-inputs")
                    throw new Exception("Upgrade naar productie mislukt.");
                // Each year's manifest must reference that year's own DLL path, escaped the same
                // way Install writes it.
                foreach (var year in Years)
                {
                    var manifest = Path.Combine(roaming, "Autodesk", "Revit", "Addins", year.ToString(), "GPQuabeniaSelector.addin");
                    if (!File.ReadAllText(manifest).Contains(SecurityElement.Escape(Path.Combine(installed, "bin", year.ToString(), "GPQuabenia.RevitSelector.dll"))))
                        throw new Exception("Verkeerde DLL voor Revit " + year);
                }
                var subset = Path.Combine(temp, "subset");
                // Installing only 2024 and 2026 into separate roots must create no bin folder or
                // manifest folder for the other years.
                Install(Path.Combine(subset, "Local"), Path.Combine(subset, "Roaming"), Production, true, false, new[] { 2024, 2026 });
                if (Directory.Exists(Path.Combine(subset, "Local", "GPQuabenia", "Revit", "bin", "2025")) || Directory.Exists(Path.Combine(subset, "Roaming", "Autodesk", "Revit", "Addins", "2027")))
                    throw new Exception("Niet gekozen versies geïnstalleerd.");
                var unsupported = false;
                // A year outside Years must be refused even in fixture mode.
                try { Install(local, roaming, Production, true, false, new[] { 2028 }); } catch (Exception) { unsupported = true; }
                if (!unsupported) throw new Exception("Onbekende versie niet geweigerd.");
                var discovery = Path.Combine(temp, "discovery");
                // Fake install folders for 2024 and 2027 test Discover without touching the
                // registry.
                foreach (var year in new[] { 2024, 2027 })
                {
                    var root = Path.Combine(discovery, "Autodesk", "Revit " + year);
                    Directory.CreateDirectory(root);
                    File.WriteAllText(Path.Combine(root, "Revit.exe"), "fixture");
                    File.WriteAllText(Path.Combine(root, "RevitAPI.dll"), "fixture");
                }
                if (!Discover(discovery, false).SequenceEqual(new[] { 2024, 2027 })) throw new Exception("Versiedetectie mislukt.");
                // Saved so the interrupted uninstall below can be shown to leave LastReceipt
                // unchanged.
                var installReceipt = LastReceipt;
                // Pure decision checks for when the version list appears and which button action
                // is offered.
                if (ShowVersionChoice(new[] { 2024 }) || !ShowVersionChoice(new[] { 2024, 2027 }) || ShowVersionChoice(new int[0])) throw new Exception("Versiekeuze niet automatisch bij één versie.");
                if (InstallationAction(new[] { 2024 }, new int[0], new int[0]) != "Installeren") throw new Exception("Nieuwe installatieactie ontbreekt.");
                if (InstallationAction(new[] { 2024 }, new[] { 2024 }, new int[0]) != "Bijwerken") throw new Exception("Updateactie ontbreekt.");
                if (InstallationAction(new[] { 2024 }, new[] { 2024 }, new[] { 2024 }) != null || InstallationAction(new int[0], new[] { 2024 }, new[] { 2024 }) != null) throw new Exception("Overbodige installatieknop zichtbaar.");
                if (InstallationAction(new[] { 2024, 2027 }, new[] { 2024 }, new[] { 2024 }) != "Installeren") throw new Exception("Extra versie niet installeerbaar.");
                // After the full install every year must count as current.
                if (!CurrentVersions(local, roaming).SequenceEqual(Years)) throw new Exception("Voltooide installatie niet herkend.");
                var installedDll = Path.Combine(installed, "bin", "2024", "GPQuabenia.RevitSelector.dll");
                var installedBytes = File.ReadAllBytes(installedDll);
                // A damaged installed DLL must make 2024 not current; the original bytes are
                // restored right after.
                File.WriteAllText(installedDll, "damaged-installed-file");
                var damagedRejected = !CurrentVersions(local, roaming).Contains(2024);
                File.WriteAllBytes(installedDll, installedBytes);
                if (!damagedRejected) throw new Exception("Beschadigde installatie ten onrechte als actueel getoond.");
                var installedManifest = Path.Combine(roaming, "Autodesk", "Revit", "Addins", "2024", "GPQuabeniaSelector.addin");
                var originalManifestBytes = File.ReadAllBytes(installedManifest);
                // A manifest with an empty AddIn element must make 2024 not current.
                File.WriteAllText(installedManifest, "<RevitAddIns><AddIn /></RevitAddIns>");
                var incompleteRejected = !CurrentVersions(local, roaming).Contains(2024);
                File.WriteAllBytes(installedManifest, originalManifestBytes);
                if (!incompleteRejected) throw new Exception("Onvolledige registratie als actueel getoond.");

                var interruptedFailed = false;
                // An interrupted uninstall must throw, leave every year installed and keep the
                // earlier receipt path.
                try { Uninstall(local, roaming, Production, true, true); } catch (IOException) { interruptedFailed = true; }
                if (!interruptedFailed || InstalledVersions(local, roaming).Length != Years.Length || LastReceipt != installReceipt) throw new Exception("Herstel na onderbroken verwijdering mislukt.");
                var otherPluginManifest = Path.Combine(roaming, "Autodesk", "Revit", "Addins", "2024", "OtherPlugin.addin");
                File.WriteAllText(otherPluginManifest, "other plugin");
                var foreignManifest = Path.Combine(roaming, "Autodesk", "Revit", "Addins", "2024", "GPQuabeniaSelector.addin");
                var originalForeignBytes = File.ReadAllBytes(foreignManifest);
                // Changing the AddInId makes the 2024 manifest look foreign, so uninstall must
                // refuse; the unrelated add-in manifest must survive later steps.
                File.WriteAllText(foreignManifest, File.ReadAllText(foreignManifest).Replace("74a30995-32ef-40da-91a0-c26e0ec4d328", "foreign-plugin"));
                var foreignRejected = false;
                try { Uninstall(local, roaming, Production, true, false); } catch (IOException) { foreignRejected = true; } finally { File.WriteAllBytes(foreignManifest, originalForeignBytes); }
                if (!foreignRejected || InstalledVersions(local, roaming).Length != Years.Length) throw new Exception("Registratie van andere installatie niet beschermd.");
                var outsideGuardFailed = false;
                // A path climbing out of the install root must be refused.
                try { SafeTarget(installed, Path.Combine(installed, "..", "outside")); } catch (IOException) { outsideGuardFailed = true; }
                if (!outsideGuardFailed) throw new Exception("Verwijdering buiten pluginmap niet geweigerd.");
                // A full uninstall must succeed, leave no year installed and write an
                // uninstall_completed receipt.
                if (!Uninstall(local, roaming, Production, true, false) || InstalledVersions(local, roaming).Length != 0 || !File.ReadAllText(LastReceipt).Contains("uninstall_completed"))
                    throw new Exception("Verwijdering of ontvangstbewijs mislukt.");
                if (File.ReadAllText(extraUserFile) != "test-only-secret" || File.ReadAllText(selectorInputs) != "fixture-inputs" || File.ReadAllText(otherPluginManifest) != "other plugin")
                    throw new Exception("Bestaande instellingen of andere plugin gewijzigd.");
                var uninstallReceipt = LastReceipt;
                // A second uninstall must return false and write no new receipt.
                if (Uninstall(local, roaming, Production, true, false) || LastReceipt != uninstallReceipt) throw new Exception("Herhaalde verwijdering dubbel gemeld.");
                // The uninstall receipt is read back through the client DLL, which must return a
                // dictionary containing event_type and occurred_at.
                var standaloneReceipt = WithClient(clientAssembly => (Dictionary<string, object>)clientAssembly.GetType("GPQuabenia.RevitSelector.TelemetryQueue", true).GetMethod("ReadLifecycleReceipt").Invoke(null, new object[] { Production, uninstallReceipt }));
                if ((string)standaloneReceipt["event_type"] != "uninstall_completed" || !standaloneReceipt.ContainsKey("occurred_at"))
                    throw new Exception("Zelfstandige net48 ontvangstbewijscontrole mislukt.");
                // The pass report lists the checks performed above and marks the run as fixture
                // only.
                File.WriteAllText(args[1], "{\"passed\":true,\"version\":\"1.8.0\",\"revit_versions\":[2024,2025,2026,2027],\"checks\":[\"standalone_embedded_payload\",\"payload_sha256\",\"payload_tamper_refused\",\"embedded_manifest_tamper_refused\",\"version_specific_dll_paths\",\"four_version_install_fixture\",\"subset_install_no_other_versions\",\"unsupported_year_refused\",\"installed_version_detection_fixture\",\"partial_failure_rollback\",\"connection_identity_preserved\",\"pilot_to_production_upgrade\",\"uninstall_rollback_no_receipt\",\"foreign_manifest_preserved\",\"path_escape_refused\",\"uninstall_all_years_with_receipt\",\"uninstall_settings_and_other_plugins_preserved\",\"repeat_uninstall_no_duplicate\",\"single_version_automatic_no_choice\",\"fresh_install_action\",\"older_version_update_action\",\"completed_install_action_hidden\",\"additional_version_install_action\",\"installed_payload_hashes_current\",\"damaged_installed_payload_not_current\",\"incomplete_manifest_not_current\"],\"fixture_only\":true}");
                return 0;
            }
            catch (Exception caught)
            {
                File.WriteAllText(args[1], "{\"passed\":false,\"error\":\"" + caught.Message.Replace("\"", "'") + "\"}");
                return 1;
            }
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // --pilot anywhere on the command line selects the pilot endpoint for every install,
        // update and settings check in the window.
        var pilot = args.Contains("--pilot");
        Application.Run(new SetupWindow(pilot));
        return 0;
    }

    /// <summary>
    /// Builds the setup dialog from versions discovered once at startup. Install and Uninstall run
    /// synchronously on the UI thread, then await the background receipt report; while busy, every
    /// control is disabled and closing is cancelled. RefreshActions recomputes the button state
    /// after each change.
    /// </summary>
    private sealed class SetupWindow : Form
    {
        private readonly bool pilot;
        private readonly string local;
        private readonly string roaming;
        private Label result;
        private Button install;
        private Button uninstall;
        private CheckedListBox versions;
        private ComboBox uiLanguage;
        /// <summary>
        /// True only while an install or uninstall handler runs; FormClosing cancels closing while
        /// it is set.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Each entry re-applies one control's caption, so a language change can relabel every
        /// registered control.
        /// </summary>
        private readonly List<Action> translations = new List<Action>();

        /// <summary>
        /// Sets the caption now and records how to set it again after a language switch; it returns
        /// the control so it can be built inline.
        /// </summary>
        private T Caption<T>(T control, string nl, string en) where T : Control
        {
            translations.Add(delegate { control.Text = L(nl, en); });
            control.Text = L(nl, en);
            return control;
        }

        public SetupWindow(bool pilot)
        {
            this.pilot = pilot;
            Caption(this, "ELMERIA Quabenia - Revit-installatie", "ELMERIA Quabenia - Revit installation");
            ClientSize = new Size(620, 480);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 10.0f);
            AutoScaleMode = AutoScaleMode.Dpi;
            // The icon and logo come from the extracted payload, so the window can only be created
            // after OpenEmbeddedPayload has run.
            var assets = Path.Combine(Payload, "assets");
            Icon = new Icon(Path.Combine(assets, "gp-quabenia.ico"));
            var logo = new PictureBox { Image = Logo(Path.Combine(assets, "gp-quabenia-logo.png")), SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(28, 24, 110, 66) };
            Controls.Add(logo);
            // The logo is a separate in-memory bitmap, disposed when the form closes.
            FormClosed += delegate { logo.Image.Dispose(); };
            FormClosing += delegate(object s, FormClosingEventArgs e) { if (busy) e.Cancel = true; };

            Controls.Add(Caption(new Label { Font = new Font("Segoe UI", 19f, FontStyle.Bold), ForeColor = Color.FromArgb(12, 55, 86), AutoSize = true, Location = new Point(160, 31) }, "Kanaalbatterij Selector", "Duct Coil Selector"));
            Controls.Add(Caption(new Label { AutoSize = true, Location = new Point(163, 69) }, "Revit 2024 - 2027  |  versie 1.8.0", "Revit 2024 - 2027  |  version 1.8.0"));
            uiLanguage = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(455, 82, 130, 28) };
            uiLanguage.Items.AddRange(new object[] { "Nederlands", "English" });
            // Index 0 is Dutch and index 1 English, matching the check in the change handler.
            uiLanguage.SelectedIndex = English ? 1 : 0;
            uiLanguage.AccessibleName = "Taal / Language";
            Controls.Add(uiLanguage);
            // Switches the flag, saves it, re-applies every registered caption and rebuilds the
            // status text in the new language.
            uiLanguage.SelectedIndexChanged += delegate {
                English = uiLanguage.SelectedIndex == 1;
                Setup.SaveLanguage();
                foreach (var update in translations) update();
                RefreshActions(true);
            };
            var discovered = Setup.Discover();
            var choice = Setup.ShowVersionChoice(discovered);
            // Three cases: several found versions get the checklist text, exactly one names that
            // version, and none asks for a supported Revit install first.
            Controls.Add(Caption(new Label { Bounds = new Rectangle(30, 119, 555, 48) },
                (choice
                    ? "De aanwezige Revit-versies zijn automatisch geselecteerd. Sluit Revit voordat u installeert of bijwerkt."
                    : discovered.Length == 1
                        ? "Revit " + discovered[0] + " is automatisch gevonden en geselecteerd. Sluit Revit voordat u installeert of bijwerkt."
                        : "Installeer eerst een ondersteunde versie van Autodesk Revit."),
                (choice
                    ? "Installed Revit versions are selected automatically. Close Revit before installing or updating."
                    : discovered.Length == 1
                        ? "Revit " + discovered[0] + " was found and selected automatically. Close Revit before installing or updating."
                        : "First install a supported version of Autodesk Revit.")));
            // Every found version starts checked. With a single version the list stays hidden but
            // still holds that checked item, so SelectedVersions returns it.
            versions = new CheckedListBox
            {
                Bounds = new Rectangle(30, 173, 555, 103),
                CheckOnClick = true,
                BorderStyle = BorderStyle.FixedSingle,
                Visible = choice,
            };
            foreach (var year in discovered) versions.Items.Add(year, true);
            Controls.Add(versions);
            if (discovered.Length == 1)
            {
                // Shown in the same place as the hidden list, so a single version is visible
                // without offering a choice.
                Controls.Add(new Label { Text = "Revit " + discovered[0], Bounds = new Rectangle(30, 173, 555, 34), Font = new Font("Segoe UI", 13f, FontStyle.Bold) });
            }
            Controls.Add(Caption(new Label { Bounds = new Rectangle(30, 295, 555, 52) }, "Installatie voor uw Windows-account. Administratorrechten zijn niet nodig.\nUitgever: ELMERIA Quabenia Luchtbehandeling B.V.", "Installs for your Windows account. Administrator rights are not required.\nPublisher: ELMERIA Quabenia Luchtbehandeling B.V."));
            result = new Label { Bounds = new Rectangle(30, 350, 555, 64), ForeColor = Color.FromArgb(12, 55, 86) };
            Controls.Add(result);
            if (versions.Items.Count == 0)
            {
                // RefreshActions(true) at the end of the constructor replaces this text with a
                // localized message.
                result.Text = "Geen volledige Revit-installatie van 2024 tot en met 2027 gevonden.";
            }
            // The caption and visibility are set again by RefreshActions, which picks Install or
            // Update in the current language.
            install = new Button { Text = "Installeren", Bounds = new Rectangle(360, 433, 125, 32), BackColor = Color.FromArgb(0, 99, 170), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Enabled = versions.Items.Count > 0 };
            local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Enabled when any year has a manifest or a bin folder, including partial installs.
            uninstall = Caption(new Button { Bounds = new Rectangle(30, 426, 160, 36), Enabled = Setup.InstalledVersions(local, roaming).Length > 0 }, "Verwijderen", "Uninstall");
            Controls.Add(uninstall);
            install.Click += async delegate
            {
                // Locks every control, including the language box, so nothing changes while
                // Install writes files.
                busy = true; install.Enabled = false; uninstall.Enabled = false; versions.Enabled = false; uiLanguage.Enabled = false;
                // The button is hidden once Install returns, and the second message appears only
                // after the receipt report finishes or fails silently.
                try { var selected = SelectedVersions(); Setup.Install(local, roaming, pilot ? Setup.Pilot : Setup.Production, false, false, selected); install.Visible = false; result.Text = L("Geïnstalleerd voor Revit ", "Installed for Revit ") + string.Join(", ", selected) + L(". Verbinding afronden...", ". Completing connection..."); await Setup.ReportInstallation(pilot ? Setup.Pilot : Setup.Production); result.Text = L("Geïnstalleerd. Start Revit en kies Add-Ins > ELMERIA Quabenia.", "Installed. Start Revit and choose Add-Ins > ELMERIA Quabenia."); }
                catch (Exception caught) { result.Text = caught.Message; }
                finally { busy = false; RefreshActions(); }
            };
            uninstall.Click += async delegate
            {
                // Any answer other than Yes leaves everything unchanged.
                if (MessageBox.Show(L("ELMERIA Quabenia verwijderen voor alle Revit-versies van dit Windows-account? Uw selecties en instellingen blijven bewaard.", "Uninstall ELMERIA Quabenia for every Revit version in this Windows account? Your selections and settings will be kept."), L("ELMERIA Quabenia verwijderen", "Uninstall ELMERIA Quabenia"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                busy = true; install.Enabled = false; uninstall.Enabled = false; versions.Enabled = false; uiLanguage.Enabled = false;
                // The uninstall receipt is reported to the endpoint stored by the earlier install,
                // not the one picked by this launch's mode, and reporting is skipped when nothing
                // was removed.
                try { var api = Setup.StoredApi(local, pilot ? Setup.Pilot : Setup.Production); if (Setup.Uninstall(local, roaming, api, false, false)) { result.Text = L("Plugin verwijderd. Verbinding afronden...", "Plugin removed. Completing connection..."); await Setup.ReportInstallation(api); } result.Text = L("ELMERIA Quabenia is verwijderd. U kunt Revit weer starten.", "ELMERIA Quabenia has been removed. You can start Revit again."); }
                catch (Exception caught) { result.Text = caught.Message; }
                finally { busy = false; RefreshActions(); }
            };
            Controls.Add(install);
            var close = Caption(new Button { Bounds = new Rectangle(492, 433, 96, 32) }, "Sluiten", "Close");
            close.Click += delegate { Close(); };
            Controls.Add(close);
            // ItemCheck fires before CheckedItems changes, so the refresh is posted with
            // BeginInvoke to run once the new state is visible; BeginInvoke needs a window handle,
            // hence the check.
            versions.ItemCheck += delegate
            {
                if (IsHandleCreated) BeginInvoke((Action)(() => RefreshActions(true)));
            };
            // Sets the first button state and status text after all controls exist.
            RefreshActions(true);
        }

        private int[] SelectedVersions()
        {
            // Items were added as boxed ints, so they unbox straight back to years.
            return versions.CheckedItems.Cast<int>().ToArray();
        }

        /// <summary>
        /// Recomputes installed and current years and the button action. If the stored endpoint
        /// differs from this launch's endpoint, nothing counts as current, so Install or Update is
        /// offered to switch endpoints; for example, pilot mode over a production install with all
        /// selected years present offers Update. describe also rewrites the status text.
        /// </summary>
        private void RefreshActions(bool describe = false)
        {
            var installed = Setup.InstalledVersions(local, roaming);
            var current = Setup.CurrentVersions(local, roaming);
            if (Setup.StoredApi(local, pilot ? Setup.Pilot : Setup.Production) != (pilot ? Setup.Pilot : Setup.Production))
            {
                current = new int[0];
            }
            var selected = SelectedVersions();
            var action = Setup.InstallationAction(selected, installed, current);
            install.Visible = action != null;
            // Maps the Dutch action key to the button caption in the current language.
            install.Text = action == "Bijwerken" ? L("Bijwerken", "Update") : L("Installeren", "Install");
            install.Enabled = !busy && action != null;
            uninstall.Enabled = !busy && installed.Length > 0;
            versions.Enabled = !busy;
            uiLanguage.Enabled = !busy;
            if (describe)
            {
                if (versions.Items.Count == 0)
                {
                    result.Text = L("Geen volledige Revit-installatie van 2024 tot en met 2027 gevonden.", "No full Revit installation from 2024 through 2027 was found.");
                }
                else if (selected.Length == 0)
                {
                    result.Text = L("Kies minstens één Revit-versie.", "Select at least one Revit version.");
                }
                else if (action == null)
                {
                    result.Text = L("ELMERIA Quabenia is geïnstalleerd voor Revit ", "ELMERIA Quabenia is installed for Revit ") + string.Join(", ", selected) + L(". U kunt Revit starten.", ". You can start Revit.");
                }
                else
                {
                    result.Text = "";
                }
            }
        }

        /// <summary>
        /// Copies the image into a new Bitmap so neither the file nor the memory stream must stay
        /// open for the lifetime of the image, which Image.FromStream would otherwise require.
        /// </summary>
        private static Image Logo(string file)
        {
            using (var stream = new MemoryStream(File.ReadAllBytes(file)))
            using (var original = Image.FromStream(stream))
                return new Bitmap(original);
        }
    }
}
