// Part of the PowerPoint stand-in (POWERPNT.exe, see Program.cs), not PowerPoint: .pptx reading and placeholder pictures.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using P14 = DocumentFormat.OpenXml.Office2010.PowerPoint;

namespace PowerPointStandIn;

/// <summary>Reads what the object model serves from a .pptx: slides and their IDs, slide size, shapes and their media.</summary>
internal static class Pptx
{
    private static readonly byte[] CompoundFile = [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1];

    public static Presentation Read(string path, bool withWindow)
    {
        FileStream file;
        try { file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { throw Fail("PowerPoint can't find the file."); }
        catch (UnauthorizedAccessException) { throw Fail("Access denied: PowerPoint can't read the file."); }
        catch (IOException) { throw Fail("The file is locked: it is in use by another program."); }
        using (file)
        {
            var head = new byte[8];
            if (file.ReadAtLeast(head, 8, false) == 8 && head.AsSpan().SequenceEqual(CompoundFile))
            {
                // An encrypted (password-protected) OOXML file is a compound file with an EncryptedPackage stream;
                // any other compound file is a PowerPoint 97-2003 one, which the stand-in does not read.
                var all = new MemoryStream();
                file.Position = 0;
                file.CopyTo(all);
                throw Fail(all.ToArray().AsSpan().IndexOf(Encoding.Unicode.GetBytes("EncryptedPackage")) >= 0
                    ? "The file is password protected: PowerPoint needs the password to open it."
                    : "PowerPoint can't read the file: a PowerPoint 97-2003 file is not read by this stand-in.");
            }
            file.Position = 0;
            try
            {
                using var doc = PresentationDocument.Open(file, false);
                return Load(doc, path, withWindow);
            }
            catch (Exception e) { throw Fail($"PowerPoint can't read the file: it is damaged ({e.GetType().Name})."); }
        }
    }

    /// <summary>Messages name no path, so the bridge's OpenErrorCode reads only the reason.</summary>
    private static COMException Fail(string message) => new(message, unchecked((int)0x80004005));

    private static Presentation Load(PresentationDocument doc, string path, bool withWindow)
    {
        var part = doc.PresentationPart!;
        var size = part.Presentation!.SlideSize;
        var slides = new List<Slide>();
        foreach (var id in part.Presentation.SlideIdList?.Elements<P.SlideId>() ?? [])
        {
            var slidePart = (SlidePart)part.GetPartById(id.RelationshipId!);
            var shapes = slidePart.Slide?.CommonSlideData?.ShapeTree?.ChildElements
                .Where(e => e is P.Shape or P.Picture or P.GraphicFrame or P.GroupShape or P.ConnectionShape)
                .Select(e => ReadShape(slidePart, e)).ToList() ?? [];
            slides.Add(new Slide((int)id.Id!.Value, shapes));
        }
        return new Presentation(path, (size?.Cx?.Value ?? 9144000) / 12700f, (size?.Cy?.Value ?? 6858000) / 12700f, slides, withWindow);
    }

    /// <summary>A p:pic with a:videoFile is a movie (3), with a:audioFile a sound (2); the length comes from the
    /// media the p14:media (else the a:videoFile / a:audioFile) relationship points at.</summary>
    private static Shape ReadShape(SlidePart slidePart, OpenXmlElement e)
    {
        var name = e.Descendants<P.NonVisualDrawingProperties>().FirstOrDefault()?.Name?.Value ?? "";
        var video = e.Descendants<A.VideoFromFile>().FirstOrDefault();
        var audio = e.Descendants<A.AudioFromFile>().FirstOrDefault();
        if (e is not P.Picture || (video is null && audio is null)) return new Shape(name, 0, 0);
        var relId = e.Descendants<P14.Media>().FirstOrDefault()?.Embed?.Value ?? video?.Link?.Value ?? audio?.Link?.Value;
        var media = slidePart.DataPartReferenceRelationships.FirstOrDefault(r => r.Id == relId)?.DataPart;
        var length = 0;
        if (media is not null) { using var s = media.GetStream(); length = Mp4LengthMs(s); }
        return new Shape(name, video is not null ? 3 : 2, length);
    }

    /// <summary>Duration from an MP4/QuickTime movie header (moov/mvhd); 0 for other media.</summary>
    private static int Mp4LengthMs(Stream s)
    {
        var head = new byte[16];
        while (s.ReadAtLeast(head.AsSpan(0, 8), 8, false) == 8)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(head);
            var type = Encoding.ASCII.GetString(head, 4, 4);
            var used = 8;
            if (size == 1) { s.ReadExactly(head.AsSpan(8, 8)); size = (long)BinaryPrimitives.ReadUInt64BigEndian(head.AsSpan(8)); used = 16; }
            if (type == "moov") continue;   // its boxes follow
            if (size < used) return 0;
            var body = type == "mvhd" ? new byte[size - used] : new byte[Math.Min(size - used, 1 << 16)];
            if (type == "mvhd")
            {
                s.ReadExactly(body);
                var v1 = body[0] == 1;
                long scale = BinaryPrimitives.ReadUInt32BigEndian(body.AsSpan(v1 ? 20 : 12));
                var duration = v1 ? (long)BinaryPrimitives.ReadUInt64BigEndian(body.AsSpan(24)) : BinaryPrimitives.ReadUInt32BigEndian(body.AsSpan(16));
                return scale == 0 ? 0 : (int)(duration * 1000 / scale);
            }
            for (var left = size - used; left > 0;)
            {
                var n = s.Read(body, 0, (int)Math.Min(left, body.Length));
                if (n == 0) return 0;
                left -= n;
            }
        }
        return 0;
    }
}

/// <summary>Blank placeholder pictures for Slide.Export: a light grey PNG, a mid grey baseline JPEG.</summary>
internal static class Picture
{
    public static byte[] Png(int width, int height)
    {
        var pixels = new MemoryStream();
        using (var z = new ZLibStream(pixels, CompressionLevel.Fastest, true))
        {
            var row = new byte[width + 1];   // filter byte 0, then 8-bit grey
            Array.Fill(row, (byte)0xF0, 1, width);
            for (var y = 0; y < height; y++) z.Write(row);
        }
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;   // bit depth; colour type 0 (grey), deflate, no filter method, no interlace
        var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", pixels.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        var typeBytes = Encoding.ASCII.GetBytes(type);
        var number = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        png.Write(number);
        png.Write(typeBytes);
        png.Write(data);
        BinaryPrimitives.WriteUInt32BigEndian(number, ~Crc32(Crc32(~0u, typeBytes), data));
        png.Write(number);
    }

    private static uint Crc32(uint crc, byte[] data)
    {
        foreach (var b in data)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        return crc;
    }

    /// <summary>Greyscale baseline JPEG whose 8x8 blocks all have zero coefficients; each block is two bits,
    /// a DC difference of category 0 and an end of block, each the one 1-bit code of its Huffman table.</summary>
    public static byte[] Jpeg(int width, int height)
    {
        var jpg = new MemoryStream();
        void Segment(byte marker, params byte[] body)
        {
            jpg.Write([0xFF, marker, (byte)((body.Length + 2) >> 8), (byte)(body.Length + 2)]);
            jpg.Write(body);
        }
        byte[] OneCode(byte tableClass) => [tableClass, 1, .. new byte[15], 0];
        jpg.Write([0xFF, 0xD8]);
        Segment(0xDB, [0, .. Enumerable.Repeat((byte)1, 64)]);
        Segment(0xC0, 8, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, 1, 1, 0x11, 0);
        Segment(0xC4, OneCode(0x00));
        Segment(0xC4, OneCode(0x10));
        Segment(0xDA, 1, 1, 0x00, 0, 63, 0);
        var bits = 2L * ((width + 7) / 8) * ((height + 7) / 8);
        var data = new byte[(bits + 7) / 8];
        if (bits % 8 != 0) data[^1] = (byte)((1 << (int)(8 - bits % 8)) - 1);   // padded with 1 bits
        jpg.Write(data);
        jpg.Write([0xFF, 0xD9]);
        return jpg.ToArray();
    }
}
