/*
 * Stores one pickup name per profile as a UTF-8 text file in a single directory, named by the
 * SHA-256 hex of the profile string. Load returns an empty string for a missing file and trims the
 * text otherwise. Save checks the name, writes it to a uniquely named temporary file, then moves
 * or replaces it into place, keeping the previous file as ".bak". Both throw ArgumentException for
 * a blank profile.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace HurricaneDifficulty
{
    /// <summary>
    /// One profile-scoped local offering. Missing or blank data is normal.
    /// The serialized item may describe unavailable content and is resolved by
    /// the caller.
    /// </summary>
    internal sealed class PioneeringItemStore
    {
        readonly string directory;

        internal PioneeringItemStore(string directory)
        {
            this.directory = directory;
        }

        internal string Load(string profile)
        {
            var path = GetPath(profile);
            if(!File.Exists(path)) return string.Empty;
            return File.ReadAllText(path, Encoding.UTF8).Trim();
        }

        internal void Save(string profile, string pickup)
        {
            // Rejects blank, multi-line or over-512-character names, because Load reads the whole
            // file back as one name.
            if(string.IsNullOrWhiteSpace(pickup) || pickup.Length > 512 || pickup.Contains("\n") || pickup.Contains("\r"))
                throw new ArgumentException("Expected a single pickup catalog name.", "pickup");
            var path = GetPath(profile);
            Directory.CreateDirectory(directory);
            // A random GUID gives each save its own temporary name, and CreateNew fails rather
            // than overwriting an existing file.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using(var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    var bytes = Encoding.UTF8.GetBytes(pickup);
                    stream.Write(bytes, 0, bytes.Length);
                    // Flushes to disk before the swap, so the file moved into place holds the full
                    // name.
                    stream.Flush(true);
                }
                // File.Replace swaps the files and keeps the old one as the backup; File.Move
                // handles the case where no file exists yet.
                if(File.Exists(path)) File.Replace(temporary, path, path + ".bak");
                else File.Move(temporary, path);
            }
            finally
            {
                // The temporary file only remains after a failure, and is removed then.
                if(File.Exists(temporary)) File.Delete(temporary);
            }
        }

        string GetPath(string profile)
        {
            if(string.IsNullOrWhiteSpace(profile)) throw new ArgumentException("Missing game profile identity.", "profile");
            using(var sha256 = SHA256.Create())
            {
                // Hashing turns any profile string into a fixed 64-character uppercase hex file
                // name (32 bytes, with the dashes removed).
                var hash = BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(profile))).Replace("-", "");
                return Path.Combine(directory, hash + ".txt");
            }
        }
    }
}
