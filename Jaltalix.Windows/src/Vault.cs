/*
 * Keeps the profile and preferences as JSON, encrypted with the per-user data protection API,
 * under the local application data folder. When the file or folder is missing, the profile loads
 * as null and preferences load as defaults. Other read, decryption or parse errors reach the
 * caller. Preferences are validated both on load and before saving, and Forget deletes only the
 * profile.
 */
using System.Security.Cryptography;
using System.Text;
using Jaltalix.Core;

namespace Jaltalix.Windows;

static class Vault
{
  static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JALTALIX", "Desktop");
  /// <summary>
  /// Protect and Unprotect must use the same entropy bytes. Changing them makes existing files
  /// unreadable.
  /// </summary>
  static readonly byte[] Entropy = Encoding.UTF8.GetBytes("JALTALIX Desktop profile v1");

  public static Profile? LoadProfile()
  {
    try { return Json.Read<Profile>(Read("profile.dat")); }
    catch (FileNotFoundException) { return null; }
    catch (DirectoryNotFoundException) { return null; }
  }

  public static Preferences LoadPreferences()
  {
    try { var value = Json.Read<Preferences>(Read("preferences.dat")); Validation.Settings(value); return value; }
    catch (FileNotFoundException) { return new Preferences(); }
    catch (DirectoryNotFoundException) { return new Preferences(); }
  }

  public static void Save(Profile p) => Write("profile.dat", Json.Write(p));
  public static void Save(Preferences p) { Validation.Settings(p); Write("preferences.dat", Json.Write(p)); }
  public static void Forget() => File.Delete(Path.Combine(Folder, "profile.dat"));

  static string Read(string name)
  {
    var path = Path.Combine(Folder, name);
    // FileInfo.Length throws FileNotFoundException for a missing file, which the loaders turn into
    // defaults. Files over 256,000 bytes are rejected before they are read.
    if (new FileInfo(path).Length > 256_000) throw new FormatException("Хранилище повреждено.");
    var bytes = Unprotect(File.ReadAllBytes(path));
    return Encoding.UTF8.GetString(bytes);
  }
  static void Write(string name, string text)
  {
    Directory.CreateDirectory(Folder);
    var path = Path.Combine(Folder, name);
    var temp = path + ".tmp";
    // Writing to a temporary file first means a failed write leaves the previous file intact.
    File.WriteAllBytes(temp, Protect(Encoding.UTF8.GetBytes(text)));
    // The overwrite flag lets this move replace the existing file.
    File.Move(temp, path, true);
  }

  static byte[] Protect(byte[] bytes) => ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
  static byte[] Unprotect(byte[] bytes) => ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.CurrentUser);
}
