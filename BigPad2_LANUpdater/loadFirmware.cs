/*
 * Loads a firmware file into firmdatalist as firmrecord blocks, each with a start address, a
 * length, the bytes and their 8-bit sum. The base class cuts a raw binary into fixed-size blocks
 * starting at address 0. Each subclass overrides loadFirmware for another format:
 * length/address/data/sum frames, Intel HEX laid into a 4 MiB image, Intel HEX grouped into
 * contiguous runs, and Motorola S3 lines. Callers set filepath (and secondFilepath for the image
 * loader) before calling loadFirmware and then read firmdatalist. A missing file adds nothing, and
 * a format or checksum error stops loading while keeping the records already added.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BigPad2_LANUpdater
{
    class dataproc
    {
        /// <summary>
        /// Block size in bytes. Only the blocksize constructor sets it.
        /// </summary>
        private int maxsize;
        public string filepath { get; set; }
        public string secondFilepath { get; set; }

        /// <summary>
        /// Records are only ever appended, so calling loadFirmware twice on one instance adds the
        /// file's records a second time.
        /// </summary>
        public List<firmrecord> firmdatalist = new List<firmrecord>();

        public dataproc() { }
        public dataproc(int blocksize)
        {
            maxsize = blocksize;
        }

        public virtual void loadFirmware(bool beBlocked)
        {
            if (File.Exists(filepath))
            {
                int addr = 0;
                int len = 0;
                long totalread = 0;
                int have2read = 0;
                using (FileStream fsread = File.OpenRead(filepath))
                {
                    totalread = fsread.Length;
                    // A path containing "TPCON" anywhere but at its very start has the data cut to
                    // its first 274432 bytes.
                    if (filepath.IndexOf("TPCON") > 0)
                        if (totalread > 274432)
                        {
                            totalread = 274432;
                        }
                    while (fsread.Position < totalread)
                    {
                        firmrecord recordBuff = new firmrecord();
                        Byte[] buf = new byte[maxsize];
                        // Each block is maxsize bytes except the last. With maxsize 512 and a
                        // 1300-byte file, the blocks start at 0, 512 and 1024 and hold 512, 512
                        // and 276 bytes.
                        if (totalread - fsread.Position >= maxsize)
                        {
                            have2read = maxsize;
                        }
                        else
                        {
                            have2read = (int)(totalread - fsread.Position);
                        }
                        len = fsread.Read(buf, 0, have2read);
                        recordBuff.addr = addr;
                        recordBuff.length = len;
                        recordBuff.data = new byte[len];
                        recordBuff.sum = 0;
                        for (int i = 0; i < len; ++i)
                        {
                            // Copies the byte and adds it to sum, which is a byte and so wraps
                            // modulo 256.
                            recordBuff.sum += recordBuff.data[i] = buf[i];
                        }
                        firmdatalist.Add(recordBuff);
                        // The next block's address follows on from the bytes actually read.
                        addr += len;
                    }
                }
            }
        }
    }

    /// <summary>
    /// One block to send: data holds length bytes meant for address addr, and sum is the low 8 bits
    /// of the total of those bytes.
    /// </summary>
    class firmrecord
    {
        public long addr;
        public long length;
        public Byte[] data;

        public Byte sum;
    }

    /// <summary>
    /// Reads frames of a 2-byte little-endian length, a 4-byte little-endian address, that many
    /// data bytes and a 1-byte sum. Each frame is then re-cut into pieces of at most the block
    /// size.
    /// </summary>
    class dataprocFBN:dataproc
    {
        private int MaxBuffSize;
        public dataprocFBN(int blocksize)
        {
            firmdatalist.Clear();
            secondFilepath = "";
            MaxBuffSize = blocksize;
        }
        public override void loadFirmware(bool beBlocked)
        {
            if (File.Exists(filepath))
            {
                using(FileStream fs = File.Open(filepath, FileMode.Open))
                {
                    using (BinaryReader binReader = new BinaryReader(fs))
                    {
                        while (true)
                        {
                            Byte[] word = binReader.ReadBytes(2);
                            int len;
                            if (word.Length == 2)
                            {
                                // Little-endian: the bytes 0x00, 0x02 give 512.
                                len = word[0] | word[1] << 8;
                            }
                            else
                            {
                                return;
                            }
                            word = binReader.ReadBytes(4);
                            UInt32 addr;
                            if (word.Length == 4)
                            {
                                addr = (UInt32)word[0] | ((UInt32)word[1] << 8) | ((UInt32)word[2] << 16) | ((UInt32)word[3] << 24);
                            }
                            else
                            {
                                return;
                            }
                            // A length of 0xFFFF together with address 0xFFFFFFFF marks the end of
                            // the frames.
                            if ((len == 65535) && (addr == 0xFFFFFFFF))
                            {
                                return;
                            }
                            Byte[] datain = binReader.ReadBytes(len);
                            if (datain.Length != len)
                            {
                                return;
                            }
                            word = binReader.ReadBytes(1);
                            byte sum;
                            if (word.Length == 1)
                            {
                                sum = word[0];
                            }
                            else
                            {
                                return;
                            }
                            Byte sumValue = 0;
                            foreach (byte databyte in datain)
                            {
                                sumValue += databyte;
                            }
                            // A frame whose 8-bit data sum differs from its stored sum ends
                            // loading, and the frames read before it stay in the list.
                            if (sumValue != sum)
                            {
                                return;
                            }
                            {
                                int CurrPoint = 0;
                                // Cuts the frame into MaxBuffSize pieces, each with its own sum.
                                // With len 600 and MaxBuffSize 256, it yields 256 bytes at addr,
                                // 256 at addr+256 and 88 at addr+512.
                                while (CurrPoint < len)
                                {
                                    firmrecord datarecord = new firmrecord();
                                    datarecord.addr = addr + CurrPoint;
                                    datarecord.length = (len - CurrPoint) > MaxBuffSize ? MaxBuffSize : len - CurrPoint;
                                    datarecord.data = new Byte[datarecord.length];
                                    sumValue = 0;
                                    for (uint i = 0; i < datarecord.length; ++i)
                                    {
                                        datarecord.data[i] = datain[CurrPoint + i];
                                        sumValue += datarecord.data[i];
                                    }
                                    datarecord.sum = sumValue;
                                    CurrPoint += (int)datarecord.length;
                                    firmdatalist.Add(datarecord);
                                }
                            }
                        }

                    }

                }
            }
        }
    }

    class dataprocHex : dataproc
    {
        /// <summary>
        /// Size of the image that both HEX files are laid into, 4 MiB.
        /// </summary>
        int flashSize = 4194304;

        public dataprocHex() 
        {
            firmdatalist.Clear();
            secondFilepath = "";
        }

        public override void loadFirmware(bool beBlocked)
        {
            if (File.Exists(filepath))
            {
                // The image starts as all 0xFF, so addresses that no HEX line sets keep 0xFF in
                // the output.
                Byte[] firmbin = new Byte[flashSize];
                for (int i = 0; i < firmbin.Length; ++i)
                {
                    firmbin[i] = 0xff;
                }
                loadFirmwareToBinImage(firmbin, filepath);
                // The second file is laid over the same image after the first one.
                if (File.Exists(secondFilepath))
                {
                    loadFirmwareToBinImage(firmbin, secondFilepath);
                }
                // Emits the whole image as 512-byte records at 0x800000 + index*512, whichever
                // bytes the files set: 4194304 / 512 = 8192 records, the last at 0xBFFE00. A
                // shorter last record comes only if flashSize is not a multiple of 512.
                for (int maxsize = 512, addr = 0; (addr * maxsize) < flashSize; ++addr)
                {
                    firmrecord newrecord = new firmrecord();
                    newrecord.addr = 0x800000 + addr * maxsize;
                    if ((flashSize - (addr * maxsize)) < maxsize)
                    {
                        newrecord.length = flashSize - (addr * maxsize);
                    }
                    else
                    {
                        newrecord.length = maxsize;
                    }
                    newrecord.data = new Byte[newrecord.length];
                    newrecord.sum = 0;
                    for (int i = 0; i < newrecord.length; ++i)
                    {
                        newrecord.sum += newrecord.data[i] = firmbin[addr * maxsize + i];
                    }
                    firmdatalist.Add(newrecord);
                }
            }
        }


        /// <summary>
        /// Lays the data lines of one Intel HEX file into firmbin. Type 4 lines set the upper 16
        /// address bits, type 0 lines write their bytes, and every other type is ignored. A line
        /// that fails to parse ends this file, and the bytes already written stay in the image.
        /// </summary>
        private static void loadFirmwareToBinImage(Byte[] firmbin, string targetFilePath)
        {
            using (FileStream fs = File.Open(targetFilePath, FileMode.Open))
            {
                StreamReader rd = new StreamReader(fs);
                Int16 hi_word_addr = 0;
                while (!rd.EndOfStream)
                {
                    string line = rd.ReadLine();
                    byte[] addr = new byte[2];
                    byte type = 0;
                    byte len = 0;
                    byte[] data = new byte[256];
                    try
                    {
                        parseIntelHex(line, ref addr, ref type, ref len, ref data);//解析一行讯息
                        if (type == 4)//扩展线性地址
                        {
                            // The two data bytes 0x00 0x80 give the high word 0x0080.
                            hi_word_addr = (Int16)((data[0] << 8) + (data[1]));
                            continue;
                        }
                        if (type != 0) continue;//不是数据就忽略
                        // With high word 0x0080 and line address 0x1234, the address is 0x801234,
                        // which lands at image offset 0x1234 after the 0x800000 base is taken away
                        // below.
                        Int32 current_addr = (hi_word_addr << 16) + (addr[0] << 8) + (addr[1]);//计算地址
                        for (int i = 0; i < len; i++)
                        {
                            // ANDing into the 0xFF fill stores a byte written once unchanged,
                            // while bytes written by both files keep only the bits set in both,
                            // for example 0xF0 & 0x3C = 0x30. An address outside the image throws,
                            // and the catch treats that like a parse error.
                            firmbin[current_addr + i - 0x800000] &= data[i];
                        }
                    }
                    catch
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Splits one ":LLAAAATT...CC" line into length, two address bytes, type and data through
        /// the ref arguments. Throws if the leading ':' is missing, the line is shorter than its
        /// length field says or its checksum does not match.
        /// </summary>
        private static void parseIntelHex(string line, ref byte[] addr, ref byte type, ref byte len, ref byte[] data)//这个是解析Intel hex
        {
            int pos = 0;
            line.Trim();

            byte sum = 0;
            // 长度
            if (line[pos++] != ':') throw new System.Exception("format error");
            // Each field is added into the byte sum as it is read, so the sum wraps modulo 256.
            sum += len = (byte)int.Parse(line.Substring(pos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            pos += 2;
            sum += addr[0] = (byte)int.Parse(line.Substring(pos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            pos += 2;
            sum += addr[1] = (byte)int.Parse(line.Substring(pos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            pos += 2;
            sum += type = (byte)int.Parse(line.Substring(pos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            pos += 2;
            // len is a byte, so at most 255 data bytes go into the 256-byte buffer.
            for (int i = 0; i < len; i++)
            {
                sum += data[i] = (byte)int.Parse(line.Substring(pos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                pos += 2;
            }
            // For ":0100000041BE", the sum 0x01+0x00+0x00+0x00+0x41 = 0x42 and the checksum 0xBE
            // add up to 0x100, which is 0 as a byte.
            byte cs = (byte)int.Parse(line.Substring(pos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            // A valid line has its bytes and the checksum adding to 0 modulo 256.
            if ((byte)(sum + cs) != 0) throw new System.Exception("Checksum error");
        }
    }

    /// <summary>
    /// Turns Intel HEX into records that each cover one run of consecutive addresses of at most
    /// MaxBuffSize bytes, instead of a fixed image.
    /// </summary>
    class dataprocMultiLineHex : dataproc
    {
        /// <summary>
        /// Largest record, and the size of the buffer that collects a run.
        /// </summary>
        int MaxBuffSize = 256;
        public dataprocMultiLineHex() 
        {
            firmdatalist.Clear();
            secondFilepath = "";
        }

        public override void loadFirmware(bool beBlocked)
        {
            if (File.Exists(filepath))
            {
                using (FileStream fs = File.Open(filepath, FileMode.Open))
                {
                    StreamReader rd = new StreamReader(fs);
                    // ExtendLinearAddr is the base added to each line's 16-bit address.
                    // RecordStartAddr 0xffffffff means no run is open yet. RecordEndAddr is the
                    // address just past the last buffered byte. RecordSize counts the buffered
                    // bytes.
                    Int64 ExtendLinearAddr = 0;
                    Int64 CurrentAddr = 0;
                    Int64 RecordEndAddr = 0;
                    Int64 RecordStartAddr = 0xffffffff;
                    Int64 RecordSize = 0;
                    byte[] recordBuff = new byte[MaxBuffSize];
                    while (!rd.EndOfStream)
                    {
                        string line = rd.ReadLine();
                        byte[] addr = new byte[2];
                        byte type = 0;
                        byte len = 0;
                        byte[] data = new byte[256];
                        try
                        {
                            parseIntelHex(line, ref addr, ref type, ref len, ref data);//解析一行讯息
                            if (type == 4)//扩展线性地址
                            {
                                // A type 4 value of 0x0800 gives base 0x08000000.
                                ExtendLinearAddr = (data[0] << 8) + (data[1]);
                                ExtendLinearAddr <<= 16;
                                continue;
                            }
                            else if (type == 0x02)//扩展段地址
                            {
                                // A type 2 value is a segment, shifted left by 4 only: 0x1000
                                // gives base 0x10000.
                                ExtendLinearAddr = (data[0] << 8) + (data[1]);
                                ExtendLinearAddr <<= 4;
                                continue;
                            }
                            else if (type == 0x01)//EOF
                            {
                                // At the end-of-file line the open run is stored and reading
                                // stops. Only this branch and the one below store runs, so bytes
                                // still buffered when the file has no EOF line, or when a line
                                // fails to parse, are not added.
                                if (RecordSize > 0)
                                {
                                    firmrecord datarecord = new firmrecord();
                                    datarecord.addr = RecordStartAddr;
                                    datarecord.length = RecordSize;
                                    datarecord.data = new Byte[RecordSize];
                                    datarecord.sum = 0;
                                    for (int i = 0; i < datarecord.length; ++i)
                                    {
                                        datarecord.data[i] = recordBuff[i];
                                        datarecord.sum += datarecord.data[i];
                                    }
                                    firmdatalist.Add(datarecord);
                                    break;
                                }
                            }
                            else if (type != 0) continue;//不是数据就忽略，这里已经是00类型记录
                            CurrentAddr = ExtendLinearAddr + (addr[0] << 8) + (addr[1]);//计算当前地址
                            // The first data line opens the first run.
                            if (RecordStartAddr == 0xffffffff)
                            {
                                RecordStartAddr = CurrentAddr;
                            }
                            else if ((RecordEndAddr != CurrentAddr) || ((RecordSize + len)>MaxBuffSize))
                            {
                                firmrecord datarecord = new firmrecord();
                                datarecord.addr = RecordStartAddr;
                                datarecord.length = RecordSize;
                                datarecord.data = new Byte[RecordSize];
                                datarecord.sum = 0;
                                for (int i = 0; i < datarecord.length; ++i)
                                {
                                    datarecord.data[i] = recordBuff[i];
                                    datarecord.sum += datarecord.data[i];
                                }
                                firmdatalist.Add(datarecord);
                                RecordSize = 0;
                                RecordStartAddr = CurrentAddr;
                                RecordEndAddr = 0;
                            }
                            for (int i = 0; i < len; i++)
                            {
                                recordBuff[RecordSize + i] = data[i];
                            }
                            RecordSize += len;
                            // Marks where the next line must start to extend this run.
                            RecordEndAddr = CurrentAddr + len;
                        }
                        catch
                        {
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Same line parser as the one in dataprocHex.
        /// </summary>
        private static void parseIntelHex(string line, ref byte[] addr, ref byte type, ref byte len, ref byte[] data)//这个是解析Intel hex
        {
            int pos = 0;
            line.Trim();

            byte sum = 0;
            // 长度
            if (line[pos++] != ':') throw new System.Exception("format error");
            sum += len = (byte)int.Parse(line.Substring(pos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            pos += 2;
            sum += addr[0] = (byte)int.Parse(line.Substring(pos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            pos += 2;
            sum += addr[1] = (byte)int.Parse(line.Substring(pos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            pos += 2;
            sum += type = (byte)int.Parse(line.Substring(pos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            pos += 2;
            for (int i = 0; i < len; i++)
            {
                sum += data[i] = (byte)int.Parse(line.Substring(pos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                pos += 2;
            }
            byte cs = (byte)int.Parse(line.Substring(pos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            // A valid line has its bytes and the checksum adding to 0 modulo 256.
            if ((byte)(sum + cs) != 0) throw new System.Exception("Checksum error");
        }
    }

    /// <summary>
    /// Each S3 line becomes one record as it stands, with no merging or cutting. Lines of other S
    /// types are skipped, and a line that fails to parse ends loading.
    /// </summary>
    class dataprocS19 : dataproc
    {
        public dataprocS19() 
        {
            firmdatalist.Clear();
        }

        public override void loadFirmware(bool beBlocked)
        {
            if (File.Exists(filepath))
            {
                using (FileStream fs = File.Open(filepath, FileMode.Open))
                {
                    StreamReader rd = new StreamReader(fs);
                    while (!rd.EndOfStream)
                    {
                        string line = rd.ReadLine();
                        int type = 0;
                        int len = 0;
                        int address = 0;
                        byte[] data = new byte[256];
                        try
                        {
                            parseSRecord(line, ref type, ref address, ref len, ref data);//解析一行讯息
                            if (type == 3)
                            {
                                firmrecord newrecord = new firmrecord();
                                newrecord.addr = address;
                                newrecord.length = len;
                                newrecord.data = new Byte[newrecord.length];
                                newrecord.sum = 0;
                                for (int i = 0; i < newrecord.length; ++i)
                                {
                                    newrecord.sum += newrecord.data[i] = data[i];
                                }
                                firmdatalist.Add(newrecord);
                            }
                        }
                        catch
                        {
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Parses one S-record line. For any type other than 3 it returns right after setting type,
        /// and the rest of the line is left unread.
        /// </summary>
        private static void parseSRecord(string line, ref int type, ref int addr, ref int len, ref byte[] data)//这个是解析Motorola S-record
        {
            int pos = 0;
            line.Trim();

            byte sum = 0;
            // 长度
            if (line[pos++] != 'S') throw new System.Exception("format error");
            type = int.Parse(line.Substring(pos, 1), System.Globalization.NumberStyles.AllowHexSpecifier);
            if (type != 3) return;
            pos++;

            // The count covers the 4 address bytes, the data and the 1 checksum byte, so 5 is
            // taken away: a count of 0x15 (21) gives 16 data bytes.
            len = int.Parse(line.Substring(pos, 2), System.Globalization.NumberStyles.AllowHexSpecifier) - 5;
            pos += 2;
            addr = int.Parse(line.Substring(pos, 8), System.Globalization.NumberStyles.AllowHexSpecifier);
            pos += 8;

            for (int i = 0; i < len; i++)
            {
                data[i] = (byte)int.Parse(line.Substring(pos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                pos += 2;
            }
            byte cs = (byte)int.Parse(line.Substring(pos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);

            //检查SUM
            pos = 2;
            // Adds the count, address and data bytes, which start at character 2 and end before
            // the checksum at character len*2+12.
            while (pos < (len*2 + 11))
            {
                sum += (byte)int.Parse(line.Substring(pos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                pos += 2;
            }
            // The bytes plus the checksum must total 0xFF. For count 0x05, address 00000000 and no
            // data, the sum 0x05 needs checksum 0xFA.
            if (((byte)(cs + sum) & 0xff) != 0xff)
            {
                throw new System.Exception("Checksum error");
            }
        }
    }
}
