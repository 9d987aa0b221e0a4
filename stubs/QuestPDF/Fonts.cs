// Stand-in replacement for QuestPDF (no registry here serves it): font registration. Registered
// TrueType fonts are served to PDFsharp 6.2.4 through its IFontResolver, by family name and weight.
using System.Text;
using PdfSharp.Fonts;

namespace QuestPDF.Drawing
{
    public sealed record RegisteredFont(string FamilyName);

    public static class FontManager
    {
        private sealed record Face(string Family, int Weight, byte[] Data)
        {
            public string Key => Family + "#" + Weight;
        }

        private static readonly List<Face> Faces = new();

        /// <summary>Takes a TrueType font; its family is the typographic family name when the font has one.</summary>
        public static void RegisterFontFromBinaryData(byte[] data)
        {
            var (family, weight) = Describe(data);
            lock (Faces)
                Faces.Add(new Face(family, weight, data));
            Install();
        }

        public static IEnumerable<RegisteredFont> GetRegisteredFonts()
        {
            lock (Faces)
                return Faces.Select(face => new RegisteredFont(face.Family)).ToList();
        }

        /// <summary>PDFsharp takes its resolver once, before it resolves any font.</summary>
        internal static void Install()
        {
            lock (Faces)
                if (GlobalFontSettings.FontResolver is not Resolver)
                    GlobalFontSettings.FontResolver = new Resolver();
        }

        // Reads the family (name IDs 16, else 1, Windows English) and the OS/2 weight class.
        private static (string Family, int Weight) Describe(byte[] data)
        {
            int U16(int at) => data[at] << 8 | data[at + 1];
            int U32(int at) => U16(at) << 16 | U16(at + 2);
            int name = -1, os2 = -1;
            for (int i = 0; i < U16(4); i++)
            {
                string tag = Encoding.ASCII.GetString(data, 12 + 16 * i, 4);
                if (tag == "name") name = U32(12 + 16 * i + 8);
                if (tag == "OS/2") os2 = U32(12 + 16 * i + 8);
            }
            if (name < 0)
                throw new ArgumentException("Not a TrueType font: it has no name table.");
            string? typographic = null, family = null;
            int strings = name + U16(name + 4);
            for (int i = 0; i < U16(name + 2); i++)
            {
                int record = name + 6 + 12 * i;
                if (U16(record) != 3 || U16(record + 4) != 0x409)
                    continue;
                string text = Encoding.BigEndianUnicode.GetString(data, strings + U16(record + 10), U16(record + 8));
                if (U16(record + 6) == 16) typographic = text;
                else if (U16(record + 6) == 1) family = text;
            }
            return (typographic ?? family ?? throw new ArgumentException("The font names no family."),
                os2 < 0 ? 400 : U16(os2 + 4));
        }

        // Regular asks for weight 400, bold for 600 (semibold); the nearest registered weight wins.
        private sealed class Resolver : IFontResolver
        {
            public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
            {
                lock (Faces)
                    return Faces.Where(face => string.Equals(face.Family, familyName, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(face => Math.Abs(face.Weight - (bold ? 600 : 400)))
                        .Select(face => new FontResolverInfo(face.Key)).FirstOrDefault();
            }

            public byte[]? GetFont(string faceName)
            {
                lock (Faces)
                    return Faces.FirstOrDefault(face => face.Key == faceName)?.Data;
            }
        }
    }
}
