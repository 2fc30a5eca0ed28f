/*
 * Builds a launcher PNG from the title art inside the same supported IPA that Game accepts. It
 * checks the IPA hash, reads one archive entry into memory, and walks its 12-byte index records to
 * find the resource whose id is LogoId. It then checks the resource's hash and its 283×173 size,
 * and draws it scaled to 566×346 into a new file.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;

namespace NitroBuilder;

static class LauncherLogo {
  const uint LogoId = 0x13152632;
  const string LogoSha = "b30a8e50eb4fdd89559e5f03d0a6e76cbd085808db44544b04fcc9563e046a06";
  internal static string Export(string source, string output, Run run) {
    byte[] archive;
    using (FileStream stream = Run.Open(source)) {
      if (run.Hash(stream) != Run.IpaSha) throw new InvalidDataException("Unexpected IPA fingerprint.");
      // Hashing reads to the end of the stream, so it is rewound before the zip reader uses it;
      // leaveOpen true leaves closing it to the outer using.
      stream.Position = 0;
      using (var zip = new ZipArchive(stream, ZipArchiveMode.Read, true, Run.Utf8)) archive = run.ReadEntry(zip.GetEntry("Payload/CBNK2.app/data.vfs"), 83886080);
    }
    // The header needs at least 12 bytes: the magic value at offset 0 and the entry count at
    // offset 8.
    if (archive.Length < 12 || System.BitConverter.ToUInt32(archive, 0) != 0x53465546u) throw new InvalidDataException("Expected the original FUFS archive.");
    int count = System.BitConverter.ToInt32(archive, 8);
    // With 787 entries the index covers 12 + 787 × 12 = 9456 bytes.
    if (count != 787 || archive.Length < 12 + count * 12) throw new InvalidDataException("Unexpected game resource index.");
    int offset = 0, size = 0;
    // Each record holds the data offset at +0, the id at +4 and the size at +8.
    for (int entry = 12; entry < 12 + count * 12; entry += 12) if (System.BitConverter.ToUInt32(archive, entry + 4) == LogoId) {
      // A valid offset is never below the end of the index, so a nonzero offset means a matching
      // record was already found.
      if (offset != 0) throw new InvalidDataException("Duplicate title logo resource.");
      offset = System.BitConverter.ToInt32(archive, entry); size = System.BitConverter.ToInt32(archive, entry + 8);
    }
    // If no record matches, offset stays 0 and fails the first test; comparing against Length -
    // size keeps offset + size from overflowing.
    if (offset < 12 + count * 12 || size <= 0 || size > archive.Length || offset > archive.Length - size) throw new InvalidDataException("Original title logo is missing or out of bounds.");
    using (var png = new MemoryStream(archive, offset, size, false)) {
      if (run.Hash(png) != LogoSha) throw new InvalidDataException("Unexpected title logo fingerprint.");
      png.Position = 0;
      using (Bitmap original = new Bitmap(png))
      using (Bitmap background = new Bitmap(566, 346, PixelFormat.Format32bppArgb))
      using (ImageAttributes mirror = new ImageAttributes()) {
        if (original.Width != 283 || original.Height != 173) throw new InvalidDataException("Unexpected title logo size.");
        using (Graphics canvas = Graphics.FromImage(background)) {
          // SourceCopy writes the scaled pixels, alpha included, straight over the transparent
          // background without blending.
          canvas.CompositingMode = CompositingMode.SourceCopy;
          canvas.InterpolationMode = InterpolationMode.HighQualityBicubic;
          canvas.PixelOffsetMode = PixelOffsetMode.Half;
          // Mirrored wrapping makes bicubic sampling at the borders read reflected edge pixels
          // rather than fade into transparency.
          mirror.SetWrapMode(WrapMode.TileFlipXY);
          canvas.DrawImage(original, new Rectangle(0, 0, background.Width, background.Height),
            0, 0, original.Width, original.Height, GraphicsUnit.Pixel, mirror);
        }
        // CreateNew throws if the output file already exists.
        using (FileStream stream = new FileStream(output, FileMode.CreateNew)) background.Save(stream, ImageFormat.Png);
      }
    }
    run.Log("Original title logo SHA-256 " + LogoSha);
    run.Log("Generated launcher logo SHA-256 " + run.HashFile(output));
    return output;
  }
}
