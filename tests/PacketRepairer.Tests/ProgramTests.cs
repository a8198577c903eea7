/*
 * Runs the built PacketRepairer.exe under mono as a separate process on pcap files written into a
 * per-test temporary folder, then parses the NAME.repair.pcap written beside each input. Frame
 * builds Ethernet/IPv4 frames with deliberately wrong checksums, and Capture wraps them in a
 * little-endian pcap. Read and AssertChecksums then check the output header, the record lengths
 * and the one's-complement sums. The tests cover padding to the Ethernet minimum, VLAN tags, zero
 * UDP checksums, fragments, truncated records, source-MAC filtering and counting failed files in
 * the exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace PacketRepairer.Tests {
    /// <summary>
    /// ビルドした PacketRepairer.exe を mono で起動し、一時フォルダに書いたキャプチャを修復させる
    /// </summary>
    public class ProgramTests : IDisposable {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own random folder;
        /// the constructor creates it and Dispose deletes it with its contents.
        /// </summary>
        readonly string Dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        // L4 ヘッダとデータ (チェックサムは誤った値 0xBEEF)
        static readonly byte[] Icmp = { 8, 0, 0xBE, 0xEF, 0, 1, 0, 1, 0x61, 0x62 };
        static readonly byte[] Tcp = { 0x30, 0x39, 0, 80, 0, 0, 0, 1, 0, 0, 0, 0, 0x50, 0x18, 0xFF, 0xFF, 0xBE, 0xEF, 0, 0, 0x41 };
        /// <summary>
        /// The UDP length field, 11, equals the 8-byte header plus the 3 data bytes.
        /// </summary>
        static readonly byte[] Udp = { 0x30, 0x39, 0, 53, 0, 11, 0xBE, 0xEF, 1, 2, 3 };

        public ProgramTests() {
            Directory.CreateDirectory(Dir);
        }

        public void Dispose() {
            Directory.Delete(Dir, true);
        }

        // 送信元MACアドレス 0A:BC:00:00:00:Src の IPv4 フレーム (IPチェックサムも誤った値)
        static byte[] Frame(byte Src, byte Proto, byte[] L4, bool Vlan = false, byte Flags = 0) {
            // Destination MAC comes first, then the source MAC that the source-MAC filter test
            // selects on.
            var F = new List<byte> { 0x02, 0, 0, 0, 0, 0xFF, 0x0A, 0xBC, 0, 0, 0, Src };
            // The 802.1Q tag shifts the IP header by 4 bytes, which is why AssertChecksums takes
            // an offset.
            if (Vlan) F.AddRange(new byte[] { 0x81, 0x00, 0x00, 0x01 });
            // Example: UDP gives a total length of 20+11=31, so the frame is 14+31=45 bytes, below
            // the 60-byte minimum.
            int Total = 20 + L4.Length;
            // A Flags value of 0x20 sets More Fragments; bytes 12-13 of the IP header hold the
            // 0xBEEF checksum.
            F.AddRange(new byte[] { 0x08, 0x00, 0x45, 0, (byte) (Total >> 8), (byte) Total, 0x12, 0x34, Flags, 0,
                                    64, Proto, 0xBE, 0xEF, 192, 0, 2, 1, 192, 0, 2, 2 });
            F.AddRange(L4);
            return F.ToArray();
        }

        // リトルエンディアン pcap 2.4 (Ethernet) を書き出す
        string Capture(string Name, uint SnapLen, params byte[][] Frames) {
            string FilePath = Path.Combine(Dir, Name);
            using (var W = new BinaryWriter(File.Create(FilePath))) {
                // Written as a uint, the magic lands on disk as D4 C3 B2 A1, which marks
                // little-endian; the following 8 zero bytes cover timezone and sigfigs.
                W.Write(0xA1B2C3D4);
                W.Write((ushort) 2);
                W.Write((ushort) 4);
                W.Write(0L);
                // Only the input carries this snaplen; Read expects 65535 in the output even when
                // 1500 is given.
                W.Write(SnapLen);
                W.Write(1);
                foreach (byte[] F in Frames) {
                    W.Write(0L);
                    W.Write(F.Length);
                    W.Write(F.Length);
                    W.Write(F);
                }
            }
            return FilePath;
        }

        // 出力ファイルのヘッダを確認し、フレームを返す (レコードの2つの長さは一致すること)
        static List<byte[]> Read(string FilePath) {
            byte[] B = File.ReadAllBytes(FilePath);
            // The output header must match byte for byte, including snaplen 65535 and link type 1.
            Assert.Equal(new byte[] { 0xD4, 0xC3, 0xB2, 0xA1, 2, 0, 4, 0, 0, 0, 0, 0, 0, 0, 0, 0, 255, 255, 0, 0, 1, 0, 0, 0 },
                         B.Take(24));
            var Frames = new List<byte[]>();
            // Each record is a 16-byte header plus its captured bytes, and the step uses the frame
            // just added.
            for (int Pt = 24; Pt < B.Length; Pt += 16 + Frames.Last().Length) {
                // Captured length at +8 must equal original length at +12, so padded frames must
                // update both.
                Assert.Equal(BitConverter.ToInt32(B, Pt + 8), BitConverter.ToInt32(B, Pt + 12));
                Frames.Add(B.Skip(Pt + 16).Take(BitConverter.ToInt32(B, Pt + 8)).ToArray());
            }
            return Frames;
        }

        // 1の補数和 (チェックサムが正しければ 0xFFFF)
        static int Sum(IEnumerable<byte> Data) {
            byte[] B = Data.ToArray();
            int S = 0;
            // Even-index bytes form the high half of a big-endian 16-bit word, so an odd trailing
            // byte is padded with zero as in the Internet checksum.
            for (int i = 0; i < B.Length; i++) S += (i % 2 == 0) ? B[i] << 8 : B[i];
            while (S > 0xFFFF) S = (S & 0xFFFF) + (S >> 16);
            // Data that includes its correct checksum folds to 0xFFFF.
            return S;
        }

        // IPヘッダと ICMP/TCP/UDP (TCP/UDP は疑似ヘッダ込み) のチェックサムを確認
        static void AssertChecksums(byte[] F, int Pt = 0) {
            // Len is the L4 length taken from the IP total length, for example 31-20=11 for UDP,
            // so Ethernet padding is excluded from the sum.
            int Ip = 14 + Pt, Len = (F[Ip + 2] << 8) + F[Ip + 3] - 20;
            Assert.Equal(0xFFFF, Sum(F.Skip(Ip).Take(20)));
            // ICMP (protocol 1) has no pseudo header; TCP and UDP prepend the addresses, a zero
            // byte, the protocol and the L4 length.
            var Pseudo = F[Ip + 9] == 0x01 ? new byte[0]
                       : F.Skip(Ip + 12).Take(8).Concat(new byte[] { 0, F[Ip + 9], (byte) (Len >> 8), (byte) Len });
            Assert.Equal(0xFFFF, Sum(Pseudo.Concat(F.Skip(Ip + 20).Take(Len))));
        }

        // mono PacketRepairer.exe ... を起動し、終了コードと標準出力を返す
        static int Run(out string Output, params string[] Args) {
            string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PacketRepairer.exe");
            // Each argument is quoted so that paths containing spaces stay one argument.
            var Info = new ProcessStartInfo("mono", string.Join(" ", new[] { Exe }.Concat(Args).Select(a => "\"" + a + "\""))) {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            Info.EnvironmentVariables["LANG"] = "C.UTF-8";
            using (Process P = Process.Start(Info)) {
                // Output is read to the end before WaitForExit, since waiting first could block
                // once the pipe buffer fills.
                Output = P.StandardOutput.ReadToEnd();
                P.WaitForExit();
                return P.ExitCode;
            }
        }

        [Fact]
        public void RepairsShortIcmpTcpUdpFrames() {
            byte[][] In = { Frame(1, 0x01, Icmp), Frame(1, 0x06, Tcp), Frame(1, 0x11, Udp) };
            Assert.Equal(0, Run(out _, Capture("a.pcap", 1500, In)));

            List<byte[]> Out = Read(Path.Combine(Dir, "a.repair.pcap"));
            Assert.Equal(3, Out.Count);
            for (int i = 0; i < 3; i++) {
                // Frames of 44, 55 and 45 bytes are each padded to 60 with zero bytes.
                Assert.Equal(60, Out[i].Length);
                Assert.All(Out[i].Skip(In[i].Length), b => Assert.Equal(0, b));
                AssertChecksums(Out[i]);
            }
        }

        [Fact]
        public void PadsVlanKeepsUdpZeroSkipsFragmentDropsTruncatedRecord() {
            byte[] UdpNoSum = (byte[]) Udp.Clone();
            // A zero UDP checksum means none was computed, and the output must keep it zero.
            UdpNoSum[6] = UdpNoSum[7] = 0;
            string In = Capture("b.pcap", 65535, Frame(1, 0x11, Udp, Vlan: true), Frame(1, 0x11, UdpNoSum),
                                Frame(1, 0x06, Tcp, Flags: 0x20));
            // 長さ 100 と記録されたまま途中で切れた最後のレコード
            using (var S = File.Open(In, FileMode.Append))
                S.Write(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0, 100, 0, 0, 0, 100, 0, 0, 0, 1, 2, 3 }, 0, 19);
            // The appended record claims 100 bytes but holds 3, so it must be dropped while the
            // run still succeeds.
            Assert.Equal(0, Run(out _, In));

            List<byte[]> Out = Read(Path.Combine(Dir, "b.repair.pcap"));
            Assert.Equal(3, Out.Count);
            // The 49-byte VLAN frame pads to 64: the 60-byte minimum plus the 4-byte tag.
            Assert.Equal(64, Out[0].Length);
            AssertChecksums(Out[0], 4);
            Assert.Equal(0xFFFF, Sum(Out[1].Skip(14).Take(20)));
            // Offset 40 is the UDP checksum: 14 Ethernet + 20 IP + 6.
            Assert.Equal(new byte[] { 0, 0 }, Out[1].Skip(40).Take(2));
            Assert.Equal(0xFFFF, Sum(Out[2].Skip(14).Take(20)));
            // Offset 50 (14+20+16) is the TCP checksum; the fragment gets its IP header fixed but
            // keeps its L4 checksum.
            Assert.Equal(new byte[] { 0xBE, 0xEF }, Out[2].Skip(50).Take(2));
        }

        [Fact]
        public void RepairsOnlyFramesFromListedSourceMacs() {
            byte[] Other = Frame(3, 0x11, Udp);
            string In = Capture("c.pcap", 65535, Frame(1, 0x11, Udp), Frame(2, 0x11, Udp), Other);
            // Colon and hyphen MAC forms in either case both match; the frame from source 03 must
            // come out unchanged and unpadded.
            Assert.Equal(0, Run(out _, "0a:bc:00:00:00:01", "0A-BC-00-00-00-02", In));

            List<byte[]> Out = Read(Path.Combine(Dir, "c.repair.pcap"));
            Assert.Equal(60, Out[0].Length);
            AssertChecksums(Out[0]);
            Assert.Equal(60, Out[1].Length);
            AssertChecksums(Out[1]);
            Assert.Equal(Other, Out[2]);
        }

        [Fact]
        public void CountsFailedFilesAndGoesOnToTheNext() {
            string Short = Path.Combine(Dir, "short.pcap");
            File.WriteAllBytes(Short, new byte[10]);
            string Good = Capture("good.pcap", 65535, Frame(1, 0x01, Icmp));
            // The missing file and the 10-byte file, shorter than the 24-byte header, both fail,
            // giving exit code 2, and the good file after them is still repaired.
            Assert.Equal(2, Run(out string Text, Path.Combine(Dir, "missing.pcap"), Short, Good));

            Assert.Contains("入力ファイルがOpenできませんでした。", Text);
            Assert.Contains("入力ファイルが壊れているか、データ形式が異なります。", Text);
            AssertChecksums(Read(Path.Combine(Dir, "good.repair.pcap"))[0]);
        }
    }
}
