/*
 * Reads and writes the game's encrypted option.ini. Decode strips a fixed four-byte header,
 * decrypts the rest with AES in ECB mode, and checks the INI text and each known key's range
 * before wrapping it in a GameSettingsSnapshot. Candidate edits numbers in place in that text,
 * re-encrypts it and proves the result decodes back to the same text. Save refuses while the game
 * runs or a patch is pending, holds an exclusive lock file, compares hashes to detect outside
 * edits, swaps the file in with File.Replace and reads it back. A frame-limit change also records
 * a two-step receipt in RANOptionDefaults.ini through the Win32 profile API.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace FenroRio {
    /// <summary>
    /// Holds one decoded file: the exact encrypted bytes, the decrypted INI text and the hex
    /// SHA-256 of the bytes, which Save compares against the disk. Get and Has read the text, so
    /// Get throws if the key is missing, duplicated or not an integer.
    /// </summary>
    public sealed class GameSettingsSnapshot { internal byte[] Raw; internal string Body; public string Sha256 { get; internal set; } public int Get(string key) { return GameSettings.ReadValue(Body, key); } public bool Has(string key) { return GameSettings.HasValue(Body, key); } }

    public static class GameSettings {
        /// <summary>
        /// Sequential layout matching the native record EnumDisplaySettings fills; only Size is set
        /// before the call and only Bits, Width, Height and Frequency are read, but every field
        /// must stay so those offsets line up.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct DisplayMode { [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Device; public ushort Spec, Driver, Size, Extra; public uint Fields; public int X, Y; public uint Orientation, Fixed; public short Color, Duplex, YResolution, TT, Collate; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Form; public ushort LogPixels; public uint Bits, Width, Height, Flags, Frequency, ICMMethod, ICMIntent, Media, Dither, Reserved1, Reserved2, PanningWidth, PanningHeight; }
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool EnumDisplaySettings(string device, uint index, ref DisplayMode mode);
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern uint GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder path, uint size, uint flags);
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode)] private static extern uint GetPrivateProfileString(string section,string key,string fallback,StringBuilder value,uint size,string path);
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode)] private static extern bool WritePrivateProfileSection(string section,string values,string path);
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode)] private static extern bool WritePrivateProfileString(string section,string key,string value,string path);
        /// <summary>
        /// Code page 28591 maps each byte to one char and back, so the text keeps one character per
        /// byte and re-encoding gives the same byte count.
        /// </summary>
        static readonly Encoding Bytes=Encoding.GetEncoding(28591);
        /// <summary>
        /// These tables drive Decode's checks and Validate's ranges: Flags and OptionalFlags are 0
        /// or 1, Volumes run from -10000 to 0, and each Levels entry maps to its highest allowed
        /// value.
        /// </summary>
        static readonly string[] Flags={"bScrWindowed","bScrWndFullSize","bFrameLimit","bGlow","bPost","bRealReflect","bRefract","bShadowLand","bUseNormalMap","bSndMuteSfx","bSndMuteMap","bSndMuteMusic"};
        static readonly string[] Volumes={"nSndSfx","nSndMap","nSndMusic"};
        static readonly string[] OptionalFlags={"bBuff","bTargetEffect","bMineEffect","bClickEffect"};
        static readonly Dictionary<string,int> Levels=new Dictionary<string,int>{{"dwShadowChar",4},{"dwSkinDetail",2},{"dwFogRange",3},{"dwTexFilter",4},{"dwVideoLevel",4}};
        /// <summary>
        /// Derives the 32-byte AES key: the passphrase's SHA-256 digest is Base64-encoded and its
        /// first 32 characters are taken as ASCII bytes.
        /// </summary>
        static byte[] Key(){using(SHA256 s=SHA256.Create()){byte[] a=s.ComputeHash(Encoding.ASCII.GetBytes("GAME_SETTINGS_PASSPHRASE_PLACEHOLDER"));byte[] b=Encoding.ASCII.GetBytes(Convert.ToBase64String(a).Substring(0,32));byte[] m=new byte[32];for(int i=0;i<32;i++)b[i]^=m[i];return b;}}
        /// <summary>
        /// One AES-ECB pass without padding, so the input must already be a multiple of 16 bytes;
        /// Decode checks this and Candidate pads to it.
        /// </summary>
        static byte[] Crypt(byte[] bytes,bool encrypt){using(Aes a=Aes.Create()){a.Key=Key();a.Mode=CipherMode.ECB;a.Padding=PaddingMode.None;using(ICryptoTransform x=encrypt?a.CreateEncryptor():a.CreateDecryptor())return x.TransformFinalBlock(bytes,0,bytes.Length);}}
        /// <summary>
        /// Uppercase hex with dashes removed, 64 characters; every hash comparison in Save uses
        /// this same form.
        /// </summary>
        public static string Hash(byte[] raw){using(SHA256 h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(raw)).Replace("-","");}

        public static GameSettingsSnapshot Decode(byte[] raw){
            // A valid file has the four fixed header bytes, then whole 16-byte blocks, at least
            // one, at most 1 MiB in total: 36 bytes (4 + 32) passes, 37 fails.
            if(raw==null||raw.Length<20||raw.Length>1048576||(raw.Length-4)%16!=0||raw[0]!=5||raw[1]!=0||raw[2]!=1||raw[3]!=0)throw new InvalidDataException("รูปแบบไฟล์ตั้งค่าเกมไม่ตรงกับเวอร์ชันนี้");
            byte[] plain=Crypt(raw.Skip(4).ToArray(),false);string body=Bytes.GetString(plain).TrimEnd('\0');
            // A NUL left after trimming means zeros sat inside the text, so it is rejected; the
            // body must also open with the [GAME OPTION] section and hold exactly one dwVer line
            // equal to 257.
            if(body.IndexOf('\0')>=0||!body.StartsWith("[GAME OPTION]",StringComparison.Ordinal)||ReadValue(body,"dwVer")!=257)throw new InvalidDataException("อ่านค่าของเกมไม่สำเร็จ");
            // Each known key that appears is range-checked; absent keys are allowed, but a
            // duplicated or non-integer one throws from ReadValue.
            foreach(string key in Flags.Concat(Volumes).Concat(OptionalFlags).Concat(Levels.Keys).Concat(new[]{"dwScrWidth","dwScrHeight","uScrRefreshHz"})) if(HasValue(body,key))Validate(key,ReadValue(body,key));
            return new GameSettingsSnapshot{Raw=(byte[])raw.Clone(),Body=body,Sha256=Hash(raw)};
        }
        /// <summary>
        /// Matches, per line, the key, optional spaces or tabs around '=', an optional minus and
        /// digits, then only trailing blanks and an optional CR. Zero or several matches both
        /// throw, so a duplicated key is never read or edited ambiguously; the group's Index lets
        /// Candidate splice the number in place.
        /// </summary>
        static Match Value(string body,string key){var m=Regex.Matches(body,"(?m)^"+Regex.Escape(key)+@"[\t ]*=[\t ]*(?<value>-?[0-9]+)[\t ]*\r?$");if(m.Count!=1)throw new InvalidDataException("ไม่พบค่าหรือพบค่าซ้ำในไฟล์เกม: "+key);return m[0];}
        /// <summary>
        /// Looser than Value: only the key and '=' at a line start are needed, so 'key=abc' counts
        /// as present and then fails in ReadValue.
        /// </summary>
        internal static bool HasValue(string body,string key){return Regex.IsMatch(body,"(?m)^"+Regex.Escape(key)+@"[\t ]*=");}
        /// <summary>
        /// TryParse also rejects numbers beyond the int range, such as 9999999999, so overflow
        /// becomes InvalidDataException.
        /// </summary>
        internal static int ReadValue(string body,string key){int value;if(!int.TryParse(Value(body,key).Groups["value"].Value,NumberStyles.AllowLeadingSign,CultureInfo.InvariantCulture,out value))throw new InvalidDataException("ค่าตั้งค่าเกมไม่ถูกต้อง: "+key);return value;}
        /// <summary>
        /// Keys outside the tables fall through to false, so a change to any unknown key is
        /// rejected.
        /// </summary>
        static void Validate(string key,int value){bool ok=Flags.Contains(key)||OptionalFlags.Contains(key)?(value>=0&&value<=1):Levels.ContainsKey(key)?(value>=0&&value<=Levels[key]):Volumes.Contains(key)?(value>=-10000&&value<=0):key=="dwScrWidth"?(value>=640&&value<=16384):key=="dwScrHeight"?(value>=480&&value<=16384):key=="uScrRefreshHz"?(value>=0&&value<=1000):false;if(!ok)throw new InvalidDataException("ค่าตั้งค่าอยู่นอกช่วงที่รองรับ: "+key);}
        /// <summary>
        /// Builds new file bytes without touching disk; each changed key must already occur exactly
        /// once, since numbers are only replaced, never added.
        /// </summary>
        public static byte[] Candidate(GameSettingsSnapshot snapshot,IDictionary<string,int> changes){
            string body=snapshot.Body;var replacements=new List<Tuple<int,int,string>>();
            // A value equal to the current one adds no replacement, so a no-op change keeps the
            // file byte-identical.
            foreach(var pair in changes){Validate(pair.Key,pair.Value);var group=Value(body,pair.Key).Groups["value"];if(ReadValue(body,pair.Key)!=pair.Value)replacements.Add(Tuple.Create(group.Index,group.Length,pair.Value.ToString(CultureInfo.InvariantCulture)));}
            // Nothing changed: a copy of the original bytes is returned, which Save detects and
            // skips writing.
            if(replacements.Count==0)return (byte[])snapshot.Raw.Clone();
            // Splicing from the highest index down keeps earlier indexes valid; going upward,
            // turning 1 into 10 would shift every later match by one.
            foreach(var item in replacements.OrderByDescending(x=>x.Item1))body=body.Remove(item.Item1,item.Item2).Insert(item.Item1,item.Item3);
            // Never shorter than the old ciphertext, rounded up to whole blocks and zero-padded:
            // 100 text bytes over an old 128-byte payload give 128, while 130 text bytes give 144.
            byte[] plain=Bytes.GetBytes(body),filled=new byte[Math.Max(snapshot.Raw.Length-4,((plain.Length+15)/16)*16)];
            // Only bytes 0 and 2 are set; the other two header bytes are already zero in the new
            // array.
            Buffer.BlockCopy(plain,0,filled,0,plain.Length);byte[] encrypted=Crypt(filled,true);byte[] candidate=new byte[encrypted.Length+4];candidate[0]=5;candidate[2]=1;Buffer.BlockCopy(encrypted,0,candidate,4,encrypted.Length);
            // Decoding the result re-runs every check and confirms the text survives the round
            // trip before anyone writes it.
            var parsed=Decode(candidate);if(parsed.Body!=body)throw new InvalidDataException("ตรวจการเข้ารหัสค่าตั้งค่าไม่ผ่าน");return candidate;
        }
        /// <summary>
        /// -10000 reads as 0; otherwise (value + 2000) / 20 clamped to 0..100, so -1000 gives 50
        /// and anything at or below -2000 gives 0.
        /// </summary>
        public static double SoundPercent(int value){return value==-10000?0:Math.Max(0,Math.Min(100,(value+2000)/20.0));}
        /// <summary>
        /// Inverse of SoundPercent for 1 to 100 (50 gives -1000, 100 gives 0), with 0 mapped to
        /// -10000 so mute round-trips to 0.
        /// </summary>
        public static int SoundValue(int percent){if(percent<0||percent>100)throw new InvalidDataException("ระดับเสียงอยู่นอกช่วงที่รองรับ");return percent==0?-10000:percent*20-2000;}
        /// <summary>
        /// Reads the current display's modes by index until the call fails or 4096 are read, keeps
        /// 32-bit modes of at least 1024x768, and drops repeated width, height and refresh triples.
        /// </summary>
        public static int[][] SupportedDisplayModes(){var modes=new List<int[]>();for(uint i=0;i<4096;i++){DisplayMode mode=new DisplayMode{Size=(ushort)Marshal.SizeOf(typeof(DisplayMode))};if(!EnumDisplaySettings(null,i,ref mode))break;if(mode.Bits==32&&mode.Width>=1024&&mode.Height>=768)modes.Add(new[]{(int)mode.Width,(int)mode.Height,(int)mode.Frequency});}return modes.GroupBy(x=>x[0]+"x"+x[1]+"@"+x[2]).Select(x=>x.First()).ToArray();}
        /// <summary>
        /// Runs only when a screen key is changed, merging changes over the snapshot's values;
        /// windowed mode skips it. Fullscreen needs an exact width and height, and refresh 0
        /// matches any rate.
        /// </summary>
        static void ValidateFullscreen(GameSettingsSnapshot settings,IDictionary<string,int> changes){string[] keys={"bScrWindowed","dwScrWidth","dwScrHeight","uScrRefreshHz"};if(!keys.Any(changes.ContainsKey))return;Func<string,int> value=key=>changes.ContainsKey(key)?changes[key]:settings.Get(key);if(value("bScrWindowed")!=0)return;int width=value("dwScrWidth"),height=value("dwScrHeight"),hz=value("uScrRefreshHz");if(!SupportedDisplayModes().Any(x=>x[0]==width&&x[1]==height&&(hz==0||x[2]==hz)))throw new InvalidDataException("ความละเอียดหรือรีเฟรชเรตนี้ไม่รองรับเต็มจอ กรุณาเลือกความละเอียดอื่นหรือใช้โหมดหน้าต่าง");}
        /// <summary>
        /// 'C:\Game\' and 'C:\Game' give the same absolute root.
        /// </summary>
        static string Root(string root){return Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);}
        /// <summary>
        /// Rejects reparse points such as symbolic links or junctions, so writes land on the real
        /// file or folder.
        /// </summary>
        static void Regular(string path){if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("ไม่เขียนไฟล์ตั้งค่าผ่านลิงก์ที่ไม่ได้ตรวจสอบ");}
        public static GameSettingsSnapshot Load(string root){return Decode(File.ReadAllBytes(Path.Combine(Root(root),"option.ini")));}
        public static GameSettingsSnapshot Save(string root,GameSettingsSnapshot snapshot,IDictionary<string,int> changes,Func<bool> gameRunning){
            root=Root(root);
            // Checked before any work; a second check after the temp file is written catches a
            // game started in between.
            if(gameRunning())throw new InvalidOperationException("กรุณาปิดเกมก่อนบันทึก แล้วเปิดเกมใหม่เพื่อใช้ค่าที่ตั้งไว้");
            ValidateFullscreen(snapshot,changes);
            // An unchanged candidate returns the same snapshot without locking or writing.
            byte[] candidate=Candidate(snapshot,changes);if(candidate.SequenceEqual(snapshot.Raw))return snapshot;
            string file=Path.Combine(root,"option.ini");Regular(root);Regular(file);string update=Path.Combine(root,".ran-update");Directory.CreateDirectory(update);Regular(update);
            // update.lock opened with FileShare.None keeps other writers out until the using block
            // ends; every step below runs under it.
            using(new FileStream(Path.Combine(update,"update.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
                if(File.Exists(Path.Combine(update,"journal.json"))||File.Exists(Path.Combine(update,"native-install.json")))throw new InvalidOperationException("มีการติดตั้งแพตช์ค้างอยู่ กรุณารอให้เสร็จก่อนบันทึก");
                // The disk file must still hash to the snapshot the caller edited, otherwise their
                // changes would overwrite someone else's.
                if(Hash(File.ReadAllBytes(file))!=snapshot.Sha256)throw new InvalidOperationException("ค่าของเกมเปลี่ยนไปแล้ว กดโหลดค่าใหม่ก่อนแก้ไขอีกครั้ง");
                string backups=Path.Combine(update,"game-settings-backups");Directory.CreateDirectory(backups);Regular(backups);
                // UTC timestamp plus a GUID keeps temp and backup names unique even within one
                // millisecond.
                string name=DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff",CultureInfo.InvariantCulture)+"-"+Guid.NewGuid().ToString("N");
                string temp=Path.Combine(update,"settings-"+name+".tmp"),backup=Path.Combine(backups,name+".ini");
                try{
                    // CreateNew fails rather than reuse an existing file, and Flush(true) forces
                    // the bytes to disk before the swap.
                    using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){output.Write(candidate,0,candidate.Length);output.Flush(true);}
                    if(gameRunning())throw new InvalidOperationException("เกมเปิดขึ้นระหว่างตั้งค่า ยังไม่ได้บันทึก");
                    // Only a real bFrameLimit change reserves a receipt; if that fails it throws
                    // before File.Replace, leaving option.ini untouched.
                    string frameReceipt=changes.ContainsKey("bFrameLimit")&&snapshot.Get("bFrameLimit")!=changes["bFrameLimit"]?ReserveFrameChoice(root,file):null;
                    File.Replace(temp,file,backup);
                    // The backup holds what was actually replaced; if it differs from the
                    // snapshot, another program wrote between the hash check and the swap. If the
                    // file still holds this candidate, the newer content is put back and this
                    // save's bytes are kept as a conflict file.
                    if(Hash(File.ReadAllBytes(backup))!=snapshot.Sha256){if(Hash(File.ReadAllBytes(file))==Hash(candidate))File.Replace(backup,file,Path.Combine(update,"conflict-"+name+".ini"));throw new InvalidOperationException("พบการเปลี่ยนค่าจากโปรแกรมอื่น เก็บค่าล่าสุดไว้แล้ว กรุณาโหลดใหม่");}
                    var result=Load(root);
                    // The reloaded file must hash to the candidate, catching a change after the
                    // swap.
                    if(result.Sha256!=Hash(candidate))throw new IOException("ไฟล์ตั้งค่าเปลี่ยนไประหว่างตรวจอ่านกลับ กรุณาโหลดใหม่");
                    // The receipt is completed only after the read-back passes; an IOException
                    // leaves it pending without undoing the save.
                    if(frameReceipt!=null)try{WriteFrameReceipt(Path.Combine(root,"RANOptionDefaults.ini"),frameReceipt,true);}catch(IOException){}
                    return result;
                }finally{if(File.Exists(temp))File.Delete(temp);}
            }
        }
        /// <summary>
        /// Returns the receipt section name for the settings file's resolved path, or null when one
        /// is already recorded.
        /// </summary>
        static string ReserveFrameChoice(string root,string path){
            // Resolves links on the open handle into a \\?\ path within 512 chars; 0 means
            // failure.
            string final;using(var option=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)){StringBuilder builder=new StringBuilder(512);if(GetFinalPathNameByHandle(option.SafeFileHandle,builder,512,0)==0)throw new IOException("ตรวจเส้นทางตั้งค่าไม่สำเร็จ");final=builder.ToString();}
            if(!final.StartsWith("\\\\?\\D:\\",StringComparison.OrdinalIgnoreCase)||final.Length>=268)throw new IOException("เส้นทางตั้งค่าไม่ได้อยู่บน D");
            // Each char of the uppercased path becomes four lowercase hex digits, so 'D:'
            // contributes 0044003a.
            var ini=new StringBuilder("NativeFrameSyncV1_");foreach(char item in final.ToUpperInvariant())ini.Append(((int)item).ToString("x4",CultureInfo.InvariantCulture));
            // Any Version other than missing or '0' counts as recorded and returns null without
            // writing; a '0' from an unfinished attempt is reserved again.
            string file=Path.Combine(root,"RANOptionDefaults.ini");if(File.Exists(file))Regular(file);StringBuilder value=new StringBuilder(16);GetPrivateProfileString(ini.ToString(),"Version","",value,16,file);if(value.ToString()=="1"||value.Length>0&&value.ToString()!="0")return null;
            if(!WriteFrameReceipt(file,ini.ToString(),false))throw new IOException("ยังบันทึกตัวเลือก VSync ไม่สำเร็จ ไฟล์เกมยังไม่เปลี่ยน");
            return ini.ToString();
        }
        /// <summary>
        /// Replaces the section's keys with Version=0, Attempt=1 while pending or Version=1,
        /// Attempt=0 when complete, then reports whether Version reads back as expected.
        /// </summary>
        static bool WriteFrameReceipt(string file,string section,bool complete){
            if(!WritePrivateProfileSection(section,complete?"Version=1\0Attempt=0\0":"Version=0\0Attempt=1\0",file))return false;
            // An all-null WritePrivateProfileString flushes the profile cache, and Flush(true)
            // then pushes the file to disk before the read-back.
            WritePrivateProfileString(null,null,null,file);using(var value=new FileStream(file,FileMode.Open,FileAccess.ReadWrite,FileShare.Read|FileShare.Write|FileShare.Delete))value.Flush(true);
            StringBuilder written=new StringBuilder(16);GetPrivateProfileString(section,"Version","",written,16,file);return written.ToString()==(complete?"1":"0");
        }
    }
}
