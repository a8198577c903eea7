/*
 * Repairs Ethernet pcap capture files and writes each result next to its input with the extension
 * ".repair.pcap". Main collects any leading MAC address arguments and treats every later argument
 * as a file. FileRepair checks the file header and copies each record through PacketRepair.
 * PacketRepair pads short frames to the Ethernet minimum and recomputes the IPv4 header checksum
 * and the ICMP, TCP or UDP checksum with CheckSumCalculate. When MAC addresses were given, only
 * frames sent from one of them are changed, but every record is still written out.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace PacketRepairer {
    /// <summary>
    /// Failure kinds passed to ErrorMessageShow, which decides whether each one goes to the
    /// console, a message box or both.
    /// </summary>
    enum ErrorType {
        NoArgument,
        InstreamCantOpen,
        OutstreamCantOpen,
        IncorrectFile,
        OutStreamCantWrite
    }

    class Program {
        /// <summary>
        /// Returns the number of files that failed, or 1 when no file name is given.
        /// </summary>
        static int Main(string[] args) {
            // 異常終了した時の戻り値
            int ErrorCount = 0;
            // 対象とするMACアドレスのリスト (補正対象IPアドレスの絞り込みに利用)
            byte[][] MacList = new byte[0][];
            // Shared by both loops, so the file loop starts at the first argument that did not
            // parse as a MAC address.
            int i = 0;

            // 先頭のMACアドレスを、IPアドレスの絞り込みリストに登録
            for ( ; ; i++) {
                // 処理対象ファイルの指定が無ければ、ヘルプの表示
                if (args.Length == i) {
                    // Reached when every argument parsed as a MAC address, or when there were no
                    // arguments.
                    ErrorMessageShow(ErrorType.NoArgument);
                    return 1;
                }

                // Each MAC-shaped argument is appended to MacList before the loop moves on.
                if (IsMacAddress(args[i], ref MacList) == false) break;
            }

            // Once the file list starts, a later MAC-shaped argument is treated as a file name.
            for ( ; i < args.Length; i++) {
                // 以降は処理対象ファイルと判断して読み込み
                if (FileRepair(args[i], MacList) == false) ErrorCount++;
            }

            return ErrorCount;
        }

        /// <summary>
        /// 渡された文字列が書式「xx:xx:xx:xx:xx:xx」のMACアドレスかを判断し
        /// MACアドレスだった場合は MacList に追加
        /// </summary>
        /// <param name="target">対象文字列</param>
        /// <param name="MacList">追加先</param>
        /// <returns>true:MACアドレス, false:それ以外</returns>
        static bool IsMacAddress(String target, ref byte[][] MacList) {
            // Index the new entry will take if the parse succeeds.
            int current = MacList.Length;
            string NumberChars = "0123456789ABCDEF";
            String[] Mac;
            byte[] ChangeMac = new byte[6];

            // Splitting on either separator accepts "00-1a-2b-3c-4d-5e" as well as colons, and
            // upper-casing lets lowercase hex match NumberChars.
            Mac = target.ToUpper().Split("-:".ToCharArray());

            if (Mac.Length != 6) return false;

            for (int i = 0; i < Mac.Length; i++) {
                if (Mac[i].Length != 2) return false;

                ChangeMac[i] = 0;
                for (int j = 0 ; j < 2 ; j++) {
                    // IndexOf gives the digit value, so 'A' becomes 10.
                    int k = NumberChars.IndexOf( Mac[i][j]);
                    if (k == -1) return false;

                    // Shifts the earlier nibble up, so "1A" gives (1 << 4) + 10 = 0x1A.
                    ChangeMac[i] = (byte)((ChangeMac[i] << 4) + k);
                }
            }

            // MacList grows only after all six octets parse, so a failed parse leaves the list
            // unchanged.
            Array.Resize(ref MacList, current + 1);
            MacList[current] = ChangeMac; 

            return true;
        }


        /// <summary>
        /// 指定したファイル名のパケットファイルの修復
        /// </summary>
        /// <param name="target">対象ファイル名</param>
        /// <param name="MacList">IPアドレス算出したいMACアドレスの一覧</param>
        static bool FileRepair(String target, byte[][] MacList) {
            FileStream InStream = null;
            FileStream OutStream = null;
            BinaryReader readfile = null;
            BinaryWriter writefile = null;
            String outfile = target;
            // FileHead is the 24-byte pcap global header and PacketHead is one 16-byte record
            // header; Packet is resized for every record.
            byte[] FileHead = new byte[24];
            byte[] PacketHead = new byte[16];
            byte[] Packet = new byte[60];
            // Little-endian pcap global header with version 2.4, zero time-zone and accuracy
            // fields, a snapshot length of 0xFFFF and link type 1 (Ethernet); it is written
            // unchanged as the output header.
            byte[] NormalFileHead = new byte[]{
                0xD4, 0xC3, 0xB2, 0xA1, 0x02, 0x00, 0x04, 0x00,
                0x00, 0, 0, 0, 0, 0, 0, 0, 255, 255, 0, 0, 1, 0, 0, 0 };

            // 入力ファイルのOpen
            try {
                InStream = new FileStream(target, FileMode.Open, FileAccess.Read);
                readfile = new BinaryReader(InStream);
            } catch {
                ErrorMessageShow(ErrorType.InstreamCantOpen);
                goto ErrorEnd;
            }

            // 出力ファイルのOpen
            try {
                // "a.pcap" becomes "a.repair.pcap"; any existing file of that name is deleted
                // first so that CreateNew succeeds.
                outfile = Path.ChangeExtension(target, ".repair.pcap");
                File.Delete(outfile);
                OutStream = new FileStream(outfile, FileMode.CreateNew, FileAccess.Write);
                writefile = new BinaryWriter(OutStream);
            } catch {
                ErrorMessageShow(ErrorType.OutstreamCantOpen);
                goto ErrorEnd;
            }

            // ファイルヘッダを読み込んで処理
            if (readfile.Read(FileHead, 0, 24) != 24) {
                // Reached when the input is shorter than a full global header.
                ErrorMessageShow(ErrorType.IncorrectFile);
                goto ErrorEnd;
            }
            // Copies the reference snapshot length over the input's value, so the comparison below
            // accepts any snapshot length.
            for (int i = 16; i < 20; i++) FileHead[i] = NormalFileHead[i];  //パケットの最大バイト数(パケットによっては2000バイトを超えることがある)
            // All other header bytes must match exactly, including the zero bytes at positions 8
            // to 15.
            for (int i = 0; i < 24; i++)
                if (FileHead[i] != NormalFileHead[i]) {
                    ErrorMessageShow(ErrorType.IncorrectFile);
                    goto ErrorEnd;
                }
            try {
                writefile.Write(NormalFileHead);
            } catch {
                ErrorMessageShow(ErrorType.OutStreamCantWrite);
                goto ErrorEnd;
            }


            // パケットごとの読み込んで補修
            while (readfile.Read(PacketHead, 0, 16) == 16) {
                // パケットサイズの算出
                UInt32 PacketSize = 0;
                // Reads the captured length from record bytes 8 to 11 as little-endian, for
                // example 3C 00 00 00 gives 60.
                for (byte i = 11; 8 <= i; i--)
                    PacketSize = (PacketSize << 8) + PacketHead[i];

                // ファイルの残りサイズを超えるパケットサイズは不正として読み込みを終了
                if (PacketSize > InStream.Length - InStream.Position) break;

                // Reached only when the length fits in the rest of the file; otherwise the loop
                // stops and the file still counts as repaired.
                Array.Resize(ref Packet, (int) PacketSize);
                // A short read ends the loop with the same result as reaching the end of the file.
                if (readfile.Read(Packet, 0, (int) PacketSize) != PacketSize) break;

                // パケットの修復
                PacketRepair(ref Packet, MacList);

                // パケットサイズの再書き込み
                PacketSize = (UInt32) Packet.Length;
                // PacketRepair may have lengthened the frame, so the new length is written
                // little-endian into both the captured-length field and the original-length field;
                // a 42-byte frame padded to 60 becomes 3C 00 00 00 in each.
                for (byte i = 8; i < 12; i++) {
                    PacketHead[i] = (byte) (PacketSize & 0xFF);
                    PacketHead[i + 4] = (byte) (PacketSize & 0xFF);
                    PacketSize >>= 8;
                }

                try {
                    writefile.Write(PacketHead);
                    writefile.Write(Packet);
                } catch {
                    ErrorMessageShow(ErrorType.OutStreamCantWrite);
                    goto ErrorEnd;
                }
            }

            // すべての処理が正常に終了した場合
            writefile.Close();
            // The normal exit closes every stream; a record loop that stopped early on a bad
            // length still returns true here.
            OutStream.Close();
            readfile.Close();
            InStream.Close();
            return true;

            // 異常終了時の処理
            ErrorEnd:
            if (writefile != null) writefile.Close();
            // Closes only the streams that were opened. Output already written stays on disk.
            if (OutStream != null) OutStream.Close();
            if (readfile != null) readfile.Close();
            if (InStream != null) InStream.Close();

            return false;
        }


        // パケットの修復
        static void PacketRepair(ref byte[] Packet, byte[][] MacList) {
            // Pt becomes 4 for an 802.1Q-tagged frame (EtherType 0x8100), moving every later
            // offset past the tag.
            int Pt = 0;
            int EtherSize = Packet.Length;
            Int32 IPhSize, PayloadOffset;
            Byte[] src = new Byte[0];

            // MACアドレスのチェック対象の絞り込みが指定されている場合のみ
            // 送信元MACアドレスによって処理するパケットか判断
            if (MacList.Length != 0) {
                // Frames from other senders are left untouched. IsTargetSrcAddress runs before the
                // try block and needs at least 12 bytes.
                if (IsTargetSrcAddress(Packet, MacList) == false) return;
            }

            // VLANフレームの場合
            if (Packet[12] == 0x81 && Packet[13] == 0x00) Pt = 4;

            // イーサネットフレームの補正
            if (EtherSize < 60 + Pt) {
                // イーサフレームが60バイトに満たない場合、0で埋める
                Array.Resize(ref Packet, 60 + Pt);

                // A tagged 50-byte frame becomes 64 bytes, with zeros from offset 50.
                for (Int32 i = EtherSize; i < 60 + Pt; i++)
                    Packet[i] = 0;
            }


            // IPパケットなら、CheckSumの修正を実施
            try {
                // Processes only EtherType 0x0800 with IP version nibble 4. Any index past the end
                // of a truncated frame lands in the catch below.
                if (Packet[12 + Pt] == 0x08 && Packet[13 + Pt] == 0x00 && (Packet[14 + Pt] & 0xF0) == 0x40) {
                    // IPでVersionが4だった場合

                    // IPチェックサムの算出
                    Packet[24 + Pt] = 0;
                    // The checksum field is IP header bytes 10 to 11; it must be zero while the
                    // header is summed.
                    Packet[25 + Pt] = 0;
                    // IHL counts 4-byte words, so 0x45 gives 5 << 2 = 20 bytes.
                    IPhSize = (Packet[14 + Pt] & 0x0F) << 2;
                    Array.Resize(ref src, IPhSize);
                    for (int i = 0; i < IPhSize; i++) src[i] = Packet[14 + Pt + i];
                    // The header checksum is written straight back into the frame through the ref
                    // array elements.
                    CheckSumCalculate(src, ref Packet[24 + Pt], ref Packet[25 + Pt]);


                    // フラグメントパケットは処理しない
                    if ((Packet[14 + Pt + 6] & 0x3F) != 0 || Packet[14 + Pt + 7] != 0)
                        goto PacketRepairEnd;


                    // L3のチェックサムの再計算
                    PayloadOffset = 14 + Pt + IPhSize;
                    // Reached only for unfragmented datagrams: the test above skips when the MF
                    // flag or any offset bit is set, since mask 0x3F leaves the DF bit 0x40 out.
                    // The protocol byte is IP header offset 9.
                    switch (Packet[23 + Pt]) {
                    // Zeroes the ICMP checksum at offset 2, then sums everything from the payload
                    // to the end of the frame, padding included.
                    case 0x01:  // ICMP
                        Packet[PayloadOffset + 2] = 0;
                        Packet[PayloadOffset + 3] = 0;
                        Array.Resize(ref src, Packet.Length - PayloadOffset);
                        for (int i = 0; i < src.Length; i++) src[i] = Packet[PayloadOffset + i];
                        CheckSumCalculate(src, ref Packet[PayloadOffset + 2], ref Packet[PayloadOffset + 3]);

                        break;
                    // Builds a pseudo-header before the segment: source and destination addresses
                    // (IP header bytes 12 to 19), a zero byte, protocol 6, then the TCP length.
                    // The TCP checksum sits at segment offset 16.
                    case 0x06:  // TCP
                        Packet[PayloadOffset + 16] = 0;
                        Packet[PayloadOffset + 17] = 0;
                        Array.Resize(ref src, Packet.Length - PayloadOffset + 12);
                        for (int i = 0; i < 8; i++) src[i] = Packet[14 + Pt + 12 + i];
                        src[8] = 0x00;
                        src[9] = 0x06;
                        // TCP length is IP total length minus header length; 0x0028 with IHL 5
                        // gives 40 - 20 = 20.
                        IPhSize = (Packet[14 + Pt + 2] << 8) + Packet[14 + Pt + 3] - ((Packet[14 + Pt] & 0x0F) << 2);
                        src[10] = (byte) (IPhSize >> 8);
                        src[11] = (byte) (IPhSize & 0xFF);
                        for (int i = 0; i + 12 < src.Length; i++) src[i + 12] = Packet[PayloadOffset + i];
                        CheckSumCalculate(src, ref Packet[PayloadOffset + 16], ref Packet[PayloadOffset + 17]);

                        break;
                    case 0x11:  // UDP
                        // A UDP checksum of zero means none was sent, so it is recomputed only
                        // when already present.
                        if (Packet[PayloadOffset + 6] != 0x00 || Packet[PayloadOffset + 7] != 0x00) {
                            // UDPパケットのチェックサムが指定されている場合
                            Packet[PayloadOffset + 6] = 0;
                            Packet[PayloadOffset + 7] = 0;
                            Array.Resize(ref src, Packet.Length - PayloadOffset + 12);
                            // Same pseudo-header as TCP, with protocol 0x11; the UDP checksum is
                            // at offset 6.
                            for (int i = 0; i < 8; i++) src[i] = Packet[14 + Pt + 12 + i];
                            src[8] = 0x00;
                            src[9] = 0x11;
                            IPhSize = (Packet[14 + Pt + 2] << 8) + Packet[14 + Pt + 3] - ((Packet[14 + Pt] & 0x0F) << 2);
                            src[10] = (byte) (IPhSize >> 8);
                            src[11] = (byte) (IPhSize & 0xFF);
                            for (int i = 0; i + 12 < src.Length; i++) src[i + 12] = Packet[PayloadOffset + i];
                            CheckSumCalculate(src, ref Packet[PayloadOffset + 6], ref Packet[PayloadOffset + 7]);
                        }

                        break;
                    }
                }
            } catch {
                // Changes made before the exception stay in the frame, which FileRepair still
                // writes.
                ErrorMessageShow(ErrorType.IncorrectFile);
            }

            PacketRepairEnd:
            ;
        }


        // 送信元MACアドレスが、対象のMACアドレスリストに含まれているか確認
        static bool IsTargetSrcAddress (byte[] Packet, byte[][] MacList) {
            // The source MAC occupies frame bytes 6 to 11, after the destination.
            byte[] SrcMac = new byte[6];

            for (int i = 0; i < 6; i++) SrcMac[i] = Packet[i + 6];

            foreach (byte[] Mac in MacList) {
                int j = 0;
                while (j < 6 && SrcMac[j] == Mac[j]) j++;
                // All six bytes matched, so the first matching entry ends the search.
                if (j == 6) return true;
            }

            return false;
        }


        // TCP/IP用のチェックサムを算出
        static void CheckSumCalculate(byte[] Target, ref byte B1, ref byte B2) {
            // Even-position bytes are summed as the high halves of 16-bit words and odd-position
            // bytes as the low halves, so both halves are added in separate totals and carried
            // between them later.
            UInt32 HiByte = 0;
            UInt32 LowByte = 0;

            // Array.Resize replaces only the local reference, so padding an odd length never
            // touches the caller's array.
            if ((Target.Length & 0x01) == 0x01){
                // バイト数奇数の場合、ゼロパディング
                Array.Resize(ref Target, Target.Length + 1);
                Target[Target.Length - 1] = 0;
            }

            // チェックサムを算出
            for (int i = 0; i < Target.Length; i += 2) {
                HiByte += Target[i];
                LowByte += Target[i + 1];
            }

            // Moves carries between the halves twice, each time from the low half into the high
            // half and back around into the low half. Words 0xFFFF and 0x0001 give Hi 0xFF and Low
            // 0x100, which fold to 0x0001.
            HiByte += LowByte >> 8;
            LowByte &= 0xFF;
            LowByte += HiByte >> 8;
            HiByte &= 0xFF;
            HiByte += LowByte >> 8;
            LowByte &= 0xFF;
            LowByte += HiByte >> 8;
            HiByte &= 0xFF;

            // Stores the one's complement big-endian, so the 0x0001 sum yields FE FE.
            B1 = (byte) (~HiByte & 0xFF);
            B2 = (byte) (~LowByte & 0xFF);
        }


        // エラー処理
        static void ErrorMessageShow(ErrorType type) {
            // Input-side problems go to the console only, output failures also raise an error box,
            // and missing arguments show the usage text in an information box.
            switch (type) {
            case ErrorType.NoArgument:
                MessageBox.Show("対象ファイルの指定が必要です。\n\n" +
                                "Usage:\n    PacketRepairer [ TargetMAC ... ] Filename ...    \n\n" +
                                "ファイルをDrug&Dropしても実行できます。",
                                "PacketRepairer 1.0.00",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                break;
            case ErrorType.InstreamCantOpen:
                Console.WriteLine("入力ファイルがOpenできませんでした。");
                break;
            case ErrorType.IncorrectFile:
                Console.WriteLine("入力ファイルが壊れているか、データ形式が異なります。");
                break;
            case ErrorType.OutstreamCantOpen:
                Console.WriteLine("出力ファイルがOpenできませんでした。");
                MessageBox.Show("出力ファイルがOpenできませんでした。",
                                "PacketRepairer",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                break;
            case ErrorType.OutStreamCantWrite:
                Console.WriteLine("出力ファイルにデータが書き込めません。");
                MessageBox.Show("出力ファイルにデータが書き込めません。",
                                "PacketRepairer",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                break;
            default:
                MessageBox.Show("予期しないエラーが発生しました。",
                                "PacketRepairer",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                break;
            }
        }
    }
}
