/*
 * Checks how GameSettings reads and rewrites the game's encrypted option.ini. A helper builds the
 * file through GameSettings' own non-public Crypt method, and Load turns it into a snapshot. Save
 * then gets that snapshot, the new values, and a callback it consults before writing. The tests
 * cover a save that changes two keys and keeps a backup, saves that must be refused, the header
 * check in Decode, and the mapping between stored sound values and percentages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

namespace FenroRio.Tests
{
    public class GameSettingsTests
    {
        /// <summary>
        /// An option.ini as the game writes it: header 5,0,1,0, then the body in AES blocks under
        /// the key GameSettings derives.
        /// </summary>
        static byte[] OptionFile(string body)
        {
            // Code page 28591 (Latin-1) turns each character into one byte. The buffer is rounded
            // up to whole 16-byte blocks with zero fill, so a 70-byte body becomes (70 + 15) / 16
            // * 16 = 80 bytes.
            byte[] plain = Encoding.GetEncoding(28591).GetBytes(body), padded = new byte[(plain.Length + 15) / 16 * 16];
            Buffer.BlockCopy(plain, 0, padded, 0, plain.Length);
            // Reflection reaches the non-public static Crypt, so the file is made by the same
            // routine and key the code under test uses. The result of the call with true as its
            // second argument is taken as the encrypted body.
            var encrypted = (byte[])typeof(GameSettings).GetMethod("Crypt", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { padded, true });
            // The four header bytes come before the blocks; DecodeRefusesAnotherHeaderVersion
            // changes the third of them.
            return new byte[] { 5, 0, 1, 0 }.Concat(encrypted).ToArray();
        }

        const string Body = "[GAME OPTION]\r\ndwVer = 257\r\nbGlow = 1\r\nnSndSfx = -1000\r\nnSndMusic = -2000\r\n";

        static GameSettingsSnapshot Loaded(TempDir client)
        {
            File.WriteAllBytes(Path.Combine(client.Path, "option.ini"), OptionFile(Body));
            return GameSettings.Load(client.Path);
        }

        [Fact]
        public void SaveWritesTheChangedVolumeAndEffectAndKeepsABackup()
        {
            using (var client = new TempDir())
            {
                GameSettingsSnapshot loaded = Loaded(client);
                Assert.Equal(-1000, loaded.Get("nSndSfx"));
                // The callback returns false, which lets the save go ahead; SoundValue(75) is
                // stored as -500, as the next load shows.
                GameSettings.Save(client.Path, loaded, new Dictionary<string, int> { { "nSndSfx", GameSettings.SoundValue(75) }, { "bGlow", 0 } }, () => false);
                GameSettingsSnapshot saved = GameSettings.Load(client.Path);
                Assert.Equal(-500, saved.Get("nSndSfx"));
                Assert.Equal(0, saved.Get("bGlow"));
                Assert.Equal(-2000, saved.Get("nSndMusic"));
                // Exactly one backup is written under .ran-update/game-settings-backups, and it is
                // byte for byte the file as it was before the save.
                string backup = Directory.GetFiles(Path.Combine(client.Path, ".ran-update", "game-settings-backups")).Single();
                Assert.Equal(OptionFile(Body), File.ReadAllBytes(backup));
            }
        }

        [Fact]
        public void SaveRefusesARunningGameAChangedFileAndValuesOutOfRange()
        {
            using (var client = new TempDir())
            {
                GameSettingsSnapshot loaded = Loaded(client);
                var louder = new Dictionary<string, int> { { "nSndSfx", 0 } };
                // A callback returning true makes Save throw InvalidOperationException. A sound
                // value of 1, above the highest value 0, throws InvalidDataException.
                Assert.Throws<InvalidOperationException>(() => GameSettings.Save(client.Path, loaded, louder, () => true));
                Assert.Throws<InvalidDataException>(() => GameSettings.Save(client.Path, loaded, new Dictionary<string, int> { { "nSndSfx", 1 } }, () => false));
                // The file is rewritten after the snapshot was taken, so the next save is refused.
                // The final loads show that none of the refused saves touched the file.
                File.WriteAllBytes(Path.Combine(client.Path, "option.ini"), OptionFile(Body.Replace("bGlow = 1", "bGlow = 0")));
                Assert.Throws<InvalidOperationException>(() => GameSettings.Save(client.Path, loaded, louder, () => false));
                Assert.Equal(0, GameSettings.Load(client.Path).Get("bGlow"));
                Assert.Equal(-1000, GameSettings.Load(client.Path).Get("nSndSfx"));
            }
        }

        [Fact]
        public void DecodeRefusesAnotherHeaderVersion()
        {
            byte[] raw = OptionFile(Body);
            raw[2] = 2;
            Assert.Throws<InvalidDataException>(() => GameSettings.Decode(raw));
        }

        [Fact]
        public void SoundLevelsMapMuteAndTheEnds()
        {
            // Both -10000 and -2000 read as 0 percent, and 0 reads as 100; percentages outside 0
            // to 100 are refused.
            Assert.Equal(0, GameSettings.SoundPercent(-10000));
            Assert.Equal(0, GameSettings.SoundPercent(-2000));
            Assert.Equal(100, GameSettings.SoundPercent(0));
            Assert.Equal(-10000, GameSettings.SoundValue(0));
            Assert.Equal(0, GameSettings.SoundValue(100));
            Assert.Throws<InvalidDataException>(() => GameSettings.SoundValue(101));
            Assert.Throws<InvalidDataException>(() => GameSettings.SoundValue(-1));
        }
    }
}
