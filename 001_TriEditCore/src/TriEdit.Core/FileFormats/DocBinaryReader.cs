/*
 * Turns the bytes of a Word 97–2003 compound file into a RichDocument. DocBinaryReader.Read
 * extracts the WordDocument stream, the table stream that a FIB flag names and the optional Data
 * stream, and passes them to a DocBinaryContext, whose constructor locates the FIB counters and
 * offset/length table. Its Read method first builds the piece table that maps text positions to
 * bytes, then the character and paragraph runs keyed by file offset, the styles, fonts, lists and
 * footnotes. Only then is the main text walked and converted, followed by the header and footer
 * stories. Most multi-byte reads use U16 and I32, which return 0 outside the array.
 */
using System.Buffers.Binary;
using System.Text;
using TriEdit.Core.Documents;

namespace TriEdit.Core.FileFormats;

/// <summary>Reads a Word 97–2003 binary document (.doc, .dot) from its compound file.</summary>
public static class DocBinaryReader
{
    /// <summary>
    /// Takes the bytes of a whole compound file and returns the converted document, or throws
    /// InvalidDataException when either required stream cannot be found.
    /// </summary>
    public static RichDocument Read(byte[] bytes)
    {
        // ReadStream can yield null. The table stream is looked up only when WordDocument has more
        // than 0x0B bytes, enough to hold the flag word at 0x0A, so a shorter stream leaves table
        // null and fails below.
        var word = CompoundFile.ReadStream(bytes, "WordDocument");
        // FIB flag fWhichTblStm (bit 9 of the word at 0x0A) names the table stream.
        var table = word is { Length: > 0x0B }
            ? CompoundFile.ReadStream(bytes, (BinaryPrimitives.ReadUInt16LittleEndian(word.AsSpan(0x0A)) & 0x0200) != 0 ? "1Table" : "0Table")
            : null;
        if (word is null || table is null) throw new InvalidDataException("This file is not a Word document.");
        // A missing Data stream becomes an empty array, so ReadInlinePicture's bounds check
        // rejects every picture location instead of touching null.
        return new DocBinaryContext(word, table, CompoundFile.ReadStream(bytes, "Data") ?? []).Read();
    }
}

/// <summary>
/// Converts the text and the direct formatting of a Word binary document into the
/// editor's document model. This is conversion rather than emulation of the whole
/// format: styles, paragraphs, character formatting, fields and images are preserved;
/// anything beyond that is kept as plain text or reported as skipped.
/// </summary>
internal sealed class DocBinaryContext
{
    /// <summary>
    /// The three streams; FIB offsets and piece, run and picture positions index into these arrays.
    /// </summary>
    private readonly byte[] _word, _table, _data;
    /// <summary>
    /// Where the FIB's 8-byte offset/length pairs begin and how many there are; FcLcb bounds its
    /// index by these.
    /// </summary>
    private readonly int _fcLcbBase, _fcLcbCount;
    /// <summary>
    /// Text pieces in the order the Clx lists them; CharAt and NextCoveredCp scan them linearly.
    /// </summary>
    private readonly List<Piece> _pieces = [];
    /// <summary>
    /// Character runs keyed by WordDocument byte offsets rather than text positions, sorted by
    /// start so that FindRun can binary-search them.
    /// </summary>
    private readonly List<PropertyRun> _characterRuns = [];
    /// <summary>
    /// Paragraph runs in the same order; each also carries the istd of its paragraph style.
    /// </summary>
    private readonly List<PropertyRun> _paragraphRuns = [];
    /// <summary>
    /// Style slot index (istd) to the style's name and the low 12 bits of its first flag word.
    /// </summary>
    private readonly Dictionary<int, (string Name, int StyleId)> _styles = [];
    /// <summary>
    /// Font names in table order, so a font index from a sprm selects a name by position.
    /// </summary>
    private readonly List<string> _fonts = [];
    /// <summary>
    /// List id to the number format of each of the nine levels.
    /// </summary>
    private readonly Dictionary<int, int[]> _listFormats = [];
    /// <summary>
    /// List ids of the list-override records in order; a paragraph's 1-based list index selects
    /// from here.
    /// </summary>
    private readonly List<int> _listIds = [];
    /// <summary>
    /// Single-byte text in compressed pieces is decoded with code page 1252.
    /// </summary>
    private readonly Encoding _ansi = TextEncodings.Windows(1252);
    private readonly RichDocument _document = new();
    /// <summary>
    /// Character counts of the main, footnote and header stories. The stories follow one another in
    /// text-position space, so each one starts at the sum of the earlier counts.
    /// </summary>
    private int _ccpText, _ccpFootnotes, _ccpHeaders;
    /// <summary>
    /// Counts pictures and floating objects that could not be converted; any nonzero value sets the
    /// import notice.
    /// </summary>
    private int _skippedObjects;

    /// <summary>
    /// Reads only what later parsing needs from the FIB: the story lengths and the location of the
    /// offset/length table. Nothing else is parsed until Read.
    /// </summary>
    public DocBinaryContext(byte[] word, byte[] table, byte[] data)
    {
        _word = word;
        _table = table;
        _data = data;

        // FibBase.csw is at offset 32; it counts the 16-bit words of FibRgW.
        var rgWCount = U16(word, 32);
        // The FIB has variable-length parts, so each is found from the counter in front of it. For
        // example, csw = 14 puts cslw at 34 + 28 = 62 and the long array at 64, so ccpText is read
        // at 76.
        var rgLwBase = 34 + rgWCount * 2;                 // FibRgLw97.cslw
        var rgLwCount = U16(word, rgLwBase);
        var rgLw = rgLwBase + 2;
        // ccpText, ccpFtn and ccpHdd are the fourth to sixth 32-bit values of the long array.
        _ccpText = I32(word, rgLw + 12);
        _ccpFootnotes = I32(word, rgLw + 16);
        _ccpHeaders = I32(word, rgLw + 20);

        // The offset/length table follows the cslw longs and its own 16-bit count. Continuing the
        // example with cslw = 22, the count sits at 64 + 88 = 152 and the pairs start at 154.
        var rgFcLcbBase = rgLw + rgLwCount * 4;           // FibRgFcLcb97, after its cbRgFcLcb
        _fcLcbCount = U16(word, rgFcLcbBase);
        _fcLcbBase = rgFcLcbBase + 2;
    }

    /// <summary>(offset, length) of one entry of the FIB's offset/length table.</summary>
    private (int Offset, int Length) FcLcb(int index)
    {
        // An index past the FIB's count or past the stream answers (0, 0), which callers treat as
        // an absent table.
        if (index >= _fcLcbCount) return (0, 0);
        // Entries are 8 bytes, offset then length, so index 33 starts 264 bytes in.
        int position = _fcLcbBase + index * 8;
        if (position + 8 > _word.Length) return (0, 0);
        // Negative values or a range running past the Table stream also collapse to (0, 0). The
        // check is written as a subtraction so that offset + length cannot overflow.
        var offset = I32(_word, position);
        var length = I32(_word, position + 4);
        // Every entry this reader uses points into the Table stream.
        return offset >= 0 && length >= 0 && length <= _table.Length - offset ? (offset, length) : (0, 0);
    }

    /// <summary>Reads the WordDocument and Table streams into a RichDocument.</summary>
    public RichDocument Read()
    {
        // Order matters. Pieces must exist before any text is read, and the runs must be sorted
        // before FindRun is used. Styles, fonts and lists must be loaded before formatting is
        // derived during the story walk.
        ReadPieces();
        // Entries 12 and 13 locate the character and paragraph run tables.
        ReadPropertyRuns(FcLcb(12), _characterRuns, paragraphs: false);
        ReadPropertyRuns(FcLcb(13), _paragraphRuns, paragraphs: true);
        ReadStyles();
        ReadFonts();
        ReadLists();
        // Footnote texts are read ahead in their stored order, so the main story can attach them
        // as it meets their marks.
        var footnotes = ReadFootnotes();

        var footnoteIndex = 0;
        // The closure hands out one footnote per autonumbered mark in sequence and null once they
        // run out, so any extra marks produce no footnote.
        ReadStory(0, _ccpText, _document.Paragraphs, () =>
            footnoteIndex < footnotes.Count ? footnotes[footnoteIndex++] : null);

        ReadHeadersAndFooters();
        // A document that produced no paragraphs still gets one empty paragraph.
        if (_document.Paragraphs.Count == 0)
            _document.Paragraphs.Add(new RichParagraph());
        if (_skippedObjects > 0)
            _document.ImportNotice = "Some drawings or floating objects in this old .doc file could not be imported.";
        return _document;
    }

    // -- The piece table --------------------------------------------------

    /// <summary>
    /// The table that maps text positions to file offsets: the Clx in the Table stream
    /// (fibRgFcLcb97.fcClx/lcbClx). One piece normally, but documents saved many times
    /// are fragmented and must be followed.
    /// </summary>
    private void ReadPieces()
    {
        // The Clx is a series of prc blocks, each starting with byte 1 and a 16-bit size, followed
        // by a pcdt that starts with byte 2. Any other leading byte stops the scan.
        var (offset, length) = FcLcb(33);  // Clx
        var position = offset;
        var end = offset + length;
        while (position < end && position < _table.Length)
        {
            var mark = _table[position];
            if (mark == 1) // prc: the array of property modifiers that prefixes the text, skipped
            {
                // A prc occupies 1 type byte, 2 size bytes and that many data bytes.
                position += 3 + U16(_table, position + 1);
                continue;
            }
            if (mark != 2) break; // pcdt

            // The pcdt holds a 32-bit size and then a PlcPcd of n + 1 text positions and n 8-byte
            // descriptors, which is 12n + 4 bytes. A size of 28 therefore gives two pieces.
            var plcLength = I32(_table, position + 1);
            var plc = position + 5;
            // A size too small, or one running past the stream, ends the scan and leaves an empty
            // piece list to the fallback below.
            if (plcLength < 4 || plcLength > _table.Length - plc) break;
            var pieceCount = (plcLength - 4) / 12;

            for (int i = 0; i < pieceCount; i++)
            {
                var cpStart = I32(_table, plc + i * 4);
                var cpEnd = I32(_table, plc + (i + 1) * 4);
                // Descriptors start after all n + 1 positions, and the 32-bit file offset sits 2
                // bytes into each one.
                var pcd = plc + (pieceCount + 1) * 4 + i * 8;
                var field = I32(_table, pcd + 2);            // FC with fCompressed in bit 30
                var compressed = (field & 0x40000000) != 0;  // fCompressed: one byte per character
                var value = field & 0x3FFFFFFF;
                // Compressed offsets are stored doubled. A field of 0x40000800 is compressed with
                // value 0x800 = 2048, so its bytes start at 1024. The same value uncompressed
                // would start at 2048 with two bytes per character.
                var fc = compressed ? value / 2 : value;
                // A piece cannot hold more characters than the stream has bytes for.
                var available = compressed ? _word.Length - fc : (_word.Length - fc) / 2;
                // Empty, reversed or negative ranges, and offsets at or past the end of the
                // stream, drop the piece. Those positions become gaps that NextCoveredCp skips.
                if (cpStart < 0 || cpEnd <= cpStart || available <= 0) continue;
                // The end is shortened so the piece claims no more characters than the stream
                // holds. An uncompressed piece at fc 100 in a 120-byte stream covers at most 10
                // characters.
                _pieces.Add(new Piece(cpStart, (int)Math.Min(cpEnd, (long)cpStart + available), fc, compressed));
            }
            // Only the first pcdt is read.
            break;
        }
        if (_pieces.Count == 0) // malformed table: assume the two streams line up
        {
            // With no usable piece, one compressed piece is assumed that starts at fcMin and
            // covers every story plus one character, clipped to the stream. If fcMin is out of
            // range there are no pieces, and every story yields no text.
            var fc = I32(_word, 24); // fcMin
            var total = (long)_ccpText + _ccpFootnotes + _ccpHeaders + 1;
            if (fc >= 0 && fc < _word.Length && total > 0)
                _pieces.Add(new Piece(0, (int)Math.Min(total, _word.Length - fc), fc, true));
        }
    }

    /// <summary>The first text position at or after cp that a piece covers, or int.MaxValue.</summary>
    private int NextCoveredCp(int cp)
    {
        // Returns cp itself when it is inside a piece, otherwise the smallest piece start beyond
        // it. Callers assign the result to their loop position to jump over gaps, and int.MaxValue
        // ends their loops because it can never be below the range end.
        var next = int.MaxValue;
        foreach (var piece in _pieces)
        {
            if (cp >= piece.CpStart && cp < piece.CpEnd) return cp;
            if (piece.CpStart > cp && piece.CpStart < next) next = piece.CpStart;
        }
        return next;
    }

    /// <summary>The character at a text position and the file offset it came from.</summary>
    private (char Character, int Fc) CharAt(int cp)
    {
        // The first piece covering cp wins. Positions that no piece covers answer ('\0', -1), and
        // a file offset past the stream answers '\0' with that offset.
        foreach (var piece in _pieces)
        {
            if (cp < piece.CpStart || cp >= piece.CpEnd) continue;

            if (piece.Compressed)
            {
                var fc = piece.Fc + (cp - piece.CpStart);
                if (fc >= _word.Length) return ('\0', fc);
                var ansi = _word[fc];
                // Bytes below 0x80 are taken directly as characters; higher bytes go through the
                // 1252 decoder one at a time.
                char ch = ansi >= 0x80 ? _ansi.GetString([ansi])[0] : (char)ansi;
                return (ch, fc);
            }
            else
            {
                // Uncompressed pieces hold UTF-16 little-endian units, two bytes per position.
                var fc = piece.Fc + (cp - piece.CpStart) * 2;
                return fc + 1 < _word.Length ? ((char)U16(_word, fc), fc) : ('\0', fc);
            }
        }
        return ('\0', -1);
    }

    // -- Property runs: character formatting and paragraph boundaries -----

    /// <summary>
    /// Runs are described by a list of file positions and a property descriptor per run,
    /// which holds the sprms of the run. Paragraph descriptors also carry the run's style.
    /// </summary>
    /// <param name="location">The placement table for the runs and the FKP pages they live in.</param>
    private void ReadPropertyRuns(
        (int Offset, int Length) location,
        List<PropertyRun> runs,
        bool paragraphs)
    {
        var (offset, length) = location;
        // Tables under 8 bytes, or running past the stream, are ignored.
        if (length < 8 || offset + length > _table.Length) return;

        // The table is n + 1 file positions followed by n 32-bit page numbers, 8n + 4 bytes in
        // all. For a 20-byte table n = 2, and the page numbers start 12 bytes in.
        var fkpCount = (length - 4) / 8;
        var fkps = offset + (fkpCount + 1) * 4;

        for (int i = 0; i < fkpCount; i++)
        {
            // Only the low 22 bits are the page number. Pages are 512-byte blocks of WordDocument,
            // so page 3 starts at byte 1536.
            var pageNumber = I32(_table, fkps + i * 4) & 0x003FFFFF;
            var page = pageNumber * 512;
            // A page that does not lie wholly inside the stream is skipped.
            if (page > _word.Length - 512) continue;

            // The last byte of the page counts its runs.
            var kind = _word[page + 511];            // crun
            var descriptorSize = paragraphs ? 13 : 1;
            // A page lists crun + 1 file positions and then one descriptor per run: 1 byte on
            // character pages, 13 on paragraph pages. If these reach beyond byte 511 the page is
            // ignored. Five paragraph runs need 24 + 65 = 89 bytes.
            if ((kind + 1) * 4 + kind * descriptorSize > 511) continue; // positions and descriptors fit the page
            for (int run = 0; run < kind; run++)
            {
                // Run i spans from the i-th to the (i+1)-th file position on the page.
                var start = I32(_word, page + run * 4);
                var end = I32(_word, page + (run + 1) * 4);
                if (paragraphs)
                {
                    // The first byte of each 13-byte descriptor is the offset, in words, of the
                    // run's properties within the page. An offset of 0 is recorded as an empty run
                    // with style 0.
                    var offsetWords = _word[page + (kind + 1) * 4 + run * 13]; // PAPX offset, in 2-byte units
                    if (offsetWords == 0) { runs.Add(new PropertyRun(start, end, [], 0)); continue; }
                    var pap = page + offsetWords * 2;   // PapxInFkp
                    int sprmLength; var at = pap;
                    var first = _word[pap];
                    // A nonzero first byte cb gives 2cb − 1 bytes of istd and grpprl. For example,
                    // cb = 5 gives 9 bytes: a 2-byte istd and 7 sprm bytes. A zero first byte puts
                    // a word count in the next byte instead.
                    if (first == 0) { sprmLength = _word[pap + 1] * 2; at += 2; }  // cbGrpprl, in words
                    else { sprmLength = first * 2 - 1; at += 1; }
                    // Fewer than 2 bytes cannot hold the istd, and data running past the stream
                    // drops the run.
                    if (sprmLength < 2 || at + sprmLength > _word.Length) continue;
                    // The istd comes first, then the grpprl.
                    runs.Add(new PropertyRun(start, end, _word.AsSpan(at + 2, sprmLength - 2).ToArray(), U16(_word, at)));
                }
                else
                {
                    var offsetWords = _word[page + (kind + 1) * 4 + run]; // 0 = no character properties
                    // A run with offset 0 has no sprms, so it formats as CharacterFormat.Empty.
                    if (offsetWords == 0) { runs.Add(new PropertyRun(start, end, [], 0)); continue; }
                    int at = page + offsetWords * 2;                      // CHPX offset, in 2-byte units
                    // The CHPX begins with its byte length, which is clipped to the bytes left in
                    // the stream.
                    var chpxLength = _word[at];
                    at++;
                    var size = Math.Min(chpxLength, _word.Length - at);
                    runs.Add(new PropertyRun(start, end, _word.AsSpan(at, size).ToArray(), 0));
                }
            }
        }
        // Runs from all pages are merged and sorted by start; FindRun relies on this order.
        runs.Sort((left, right) => left.FcStart.CompareTo(right.FcStart));
    }

    /// <summary>
    /// Returns the run whose half-open range [FcStart, FcEnd) holds fc, or null if there is none.
    /// With runs 0–100, 100–250 and 250–400, fc 100 lands in the second run because a run's end is
    /// exclusive.
    /// </summary>
    private static PropertyRun? FindRun(List<PropertyRun> runs, int fc)
    {
        // Binary search: runs are sorted by their start.
        int lower = 0, upper = runs.Count - 1;
        while (lower <= upper)
        {
            var middle = (lower + upper) / 2;
            var run = runs[middle];
            if (fc < run.FcStart) upper = middle - 1;
            else if (fc >= run.FcEnd) lower = middle + 1;
            else return run;
        }
        return null;
    }

    /// <summary>
    /// Walks the sprms of a grpprl: each opcode carries the length of its operand, and
    /// variable-length sprms carry their own length in front of the operand.
    /// </summary>
    private static void ForEachSprm(byte[] sprms, Action<int, int> visit)
    {
        // p is the start of the current sprm. A truncated sprm stops the walk without an error.
        // visit receives the opcode and the index of its operand within sprms.
        int p = 0;
        while (p + 2 <= sprms.Length)
        {
            var opcode = U16(sprms, p);
            var q = p + 2;

            // The three leading bits of the opcode select the operand size.
            int length = (opcode >> 13) switch
            {
                0 or 1 => 1,
                2 or 4 or 5 => 2,
                3 => 4,
                7 => 3,
                _ => -1,
            };
            if (length < 0)
            {
                if (opcode is 0xD606 or 0xD608)               // sprmTDefTable10, sprmTDefTable
                {
                    if (q + 2 > sprms.Length) return;
                    // This case continues through the shared tail below, so visit receives the
                    // operand starting at the length word itself.
                    length = 2 + U16(sprms, q) - 1;           // 16-bit length that counts itself
                }
                else
                {
                    if (q >= sprms.Length) return;
                    // Here the operand starts after the count byte. A count of 4 spans 5 bytes,
                    // and visit gets q + 1.
                    length = 1 + sprms[q];                    // 8-bit length that does not
                    if (q + length > sprms.Length) return;
                    visit(opcode, q + 1);
                    p = q + length;
                    continue;
                }
            }
            if (q + length > sprms.Length) return;
            visit(opcode, q);
            p = q + length;
        }
    }

    // -- Styles, fonts and lists -------------------------------------------

    private void ReadStyles()
    {
        // The stylesheet begins with the header size, followed by the header, whose first fields
        // give the slot count and the fixed size of each style's base part.
        var (offset, length) = FcLcb(1);  // Stshf
        if (length < 4 || offset + length > _table.Length) return;
        var headerSize = U16(_table, offset);          // cbStshi
        var count = U16(_table, offset + 2);           // cstd: slots, which may be empty
        var baseLength = U16(_table, offset + 4);      // cbSTDBaseInFile
        // Style entries start after the 2-byte size and the header.
        var entry = offset + 2 + headerSize;

        // Each slot's id is its istd, the number that paragraph runs refer to. Iteration stops at
        // the slot count or at the end of the stylesheet.
        for (int id = 0; id < count && entry + 2 <= offset + length; id++)
        {
            var entrySize = U16(_table, entry);
            var definition = entry + 2;
            // Each entry is a 16-bit size followed by that many bytes. Advancing before the checks
            // lets an empty or unreadable slot be skipped without losing position.
            entry = definition + entrySize;
            if (entrySize == 0 || definition + baseLength + 2 > _table.Length) continue;

            var flags = U16(_table, definition);
            // The low 12 bits of the first word are stored as the style's numeric id, which
            // ParagraphFormatFor maps to heading styles.
            var istdBase = flags & 0xFFF;
            // The name follows the base part as a character count and UTF-16 text. A name running
            // past the stream leaves the name empty.
            var nameLength = U16(_table, definition + baseLength); // xstzName: its character count
            var name = definition + baseLength + 2 + nameLength * 2 <= _table.Length
                ? Encoding.Unicode.GetString(_table, definition + baseLength + 2, nameLength * 2)
                : string.Empty;
            _styles[id] = (name, istdBase);
        }
    }

    private void ReadFonts()
    {
        // The font table begins with a count. Entries start 4 bytes in, each made of a size byte
        // and that many record bytes.
        var (offset, length) = FcLcb(15);  // SttbfFfn
        if (length < 4 || offset + length > _table.Length) return;
        var count = U16(_table, offset);
        var entry = offset + 4;
        for (int i = 0; i < count && entry < offset + length; i++)
        {
            var size = _table[entry];
            var record = entry + 1;
            entry = record + size;
            const int NameOffset = 39;        // xszFfn, after the header bytes
            var start = record + NameOffset;
            var builder = new StringBuilder();
            // The name is read as UTF-16 up to a NUL or the record's end. A record shorter than
            // the header adds an empty name, which keeps positions aligned with font indexes.
            for (var p = start; p + 1 < entry; p += 2)
            {
                var ch = (char)U16(_table, p);
                if (ch == 0) break;
                builder.Append(ch);
            }
            _fonts.Add(builder.ToString());
        }
    }

    private void ReadLists()
    {
        // List definitions: a count of 28-byte LSTF records, then the level records of the lists
        // in the same order.
        var (plfOffset, plfLength) = FcLcb(73); // PlfLst
        if (plfLength >= 2 && plfOffset + 2 <= _table.Length)
        {
            var count = U16(_table, plfOffset);
            var position = plfOffset + 2;
            var records = new List<(int Id, bool Simple)>();
            // LSTF: lsid, then 26 bytes ending in fSimpleList.
            for (int i = 0; i < count && position + 28 <= _table.Length; i++, position += 28)
                records.Add((I32(_table, position), (_table[position + 26] & 1) != 0));

            // position continues from the end of the LSTF array, so levels are consumed list by
            // list: one level for a simple list, nine otherwise.
            foreach (var (id, simple) in records)
            {
                var levels = simple ? 1 : 9;
                var formats = new int[9];
                for (int level = 0; level < levels && position + 28 <= _table.Length; level++)
                {
                    // Byte 4 of a level's fixed part is its number format. Bytes 24 and 25 give
                    // lengths of data skipped after the 28 bytes, and then a 16-bit count of
                    // UTF-16 units is skipped as well.
                    var numberFormat = _table[position + 4];
                    var prefixLength = _table[position + 24];
                    var suffixLength = _table[position + 25];
                    position += 28 + prefixLength + suffixLength;
                    if (position + 2 > _table.Length) break;
                    var upxLength = U16(_table, position);
                    position += 2 + upxLength * 2;
                    formats[level] = numberFormat;
                }
                // A simple list copies its level-0 format to the other eight, so any clamped level
                // can be looked up. Levels that a truncated table never reached stay 0.
                for (int level = levels; level < 9; level++) formats[level] = formats[0];
                _listFormats[id] = formats;
            }
        }

        var (referenceOffset, referenceLength) = FcLcb(74); // PlfLfo
        // List overrides: a 32-bit count, then 16-byte records whose first 32 bits are the list
        // id. A paragraph's 1-based list index picks from these in order.
        if (referenceLength >= 4 && referenceOffset + 4 <= _table.Length)
        {
            var count = I32(_table, referenceOffset);
            for (int i = 0; i < count && referenceOffset + 4 + (i + 1) * 16 <= _table.Length; i++)
                _listIds.Add(I32(_table, referenceOffset + 4 + i * 16));
        }
    }

    /// <summary>
    /// Footnote texts as plain strings, one per entry of the footnote text table.
    /// </summary>
    private List<string> ReadFootnotes()
    {
        var notes = new List<string>();
        var (offset, length) = FcLcb(3); // PlcffndTxt
        if (length < 8 || _ccpFootnotes <= 0 || offset + length > _table.Length) return notes;
        // The table holds count + 1 positions relative to the footnote story, which starts right
        // after the main text. A 12-byte table gives 2 notes.
        var count = length / 4 - 1;
        var storyStart = _ccpText;
        for (int i = 0; i < count; i++)
        {
            var start = storyStart + I32(_table, offset + i * 4);
            var end = storyStart + I32(_table, offset + (i + 1) * 4);
            // Each note's text is trimmed of the autonumbered mark, paragraph marks, spaces and
            // the characters 3 and 4.
            notes.Add(PlainText(start, end).Trim('\x0002', '\r', ' ', '\x0003', '\x0004'));
        }
        return notes;
    }

    /// <summary>
    /// The header story starts after the main and footnote stories, and the table holds storyCount
    /// + 1 positions into it.
    /// </summary>
    private void ReadHeadersAndFooters()
    {
        var (offset, length) = FcLcb(11); // PlcfHdd
        if (length < 8 || _ccpHeaders <= 0 || offset + length > _table.Length) return;
        // A 52-byte table gives 13 positions and 12 stories, which is enough for index 11. Shorter
        // tables make the higher indexes empty.
        var storyCount = length / 4 - 1;
        var storyStart = _ccpText + _ccpFootnotes;

        string Story(int index)
        {
            if (index + 1 > storyCount) return string.Empty;
            var start = storyStart + I32(_table, offset + index * 4);
            var end = storyStart + I32(_table, offset + (index + 1) * 4);
            // Paragraph marks become line breaks, and outer newlines and spaces are trimmed. An
            // empty or reversed range gives empty text.
            return end > start
                ? PlainText(start, end, headerFields: true).Replace("\r", "\n", StringComparison.Ordinal).Trim('\n', ' ')
                : string.Empty;
        }

        // Primary header and footer; a missing one falls back to the first-page one.
        var header = Story(7);
        if (header.Length == 0) header = Story(10);
        var footer = Story(9);
        if (footer.Length == 0) footer = Story(11);

        // Only the Text of the existing header and footer is replaced; their other settings
        // remain.
        _document.Header = _document.Header with { Text = header };
        _document.Footer = _document.Footer with { Text = footer };
    }

    /// <summary>Plain text of a range; in header stories only the page counters of fields survive.</summary>
    private string PlainText(int from, int to, bool headerFields = false)
    {
        var builder = new StringBuilder();
        // Fields nest, so a stack tracks each open field's instruction text, whether its separator
        // was seen, and whether its result is hidden.
        var fields = new Stack<(StringBuilder Instruction, bool InResult, bool Suppressed)>();
        for (int cp = from; cp < to; cp++)
        {
            // Gaps between pieces are jumped over.
            cp = NextCoveredCp(cp);
            if (cp >= to) break;
            var (ch, _) = CharAt(cp);
            switch (ch)
            {
                // Characters 0x13, 0x14 and 0x15 begin a field, separate the instruction from the
                // result, and end the field. A separator or end with no open field falls through
                // and is dropped as a control character.
                case '\x13':
                    fields.Push((new StringBuilder(), false, false));
                    continue;
                case '\x14' when fields.Count > 0:
                    var opened = fields.Pop();
                    var instruction = opened.Instruction.ToString().Trim();
                    var kept = false;
                    // Page counters are kept only in headers: a PAGE result is replaced by {PAGE}
                    // and a NUMPAGES result by {NUMPAGES}. PAGEREF starts with PAGE but is neither
                    // PAGE nor PAGE followed by a space, so its result is hidden and nothing is
                    // written.
                    if (headerFields && instruction.StartsWith("PAGE", StringComparison.OrdinalIgnoreCase))
                    {
                        builder.Append(instruction.StartsWith("PAGE ", StringComparison.OrdinalIgnoreCase)
                            || instruction.Equals("PAGE", StringComparison.OrdinalIgnoreCase)
                            ? "{PAGE}" : string.Empty);
                        kept = true;
                    }
                    else if (headerFields && instruction.StartsWith("NUMPAGES", StringComparison.OrdinalIgnoreCase))
                    {
                        builder.Append("{NUMPAGES}");
                        kept = true;
                    }
                    // The field goes back on the stack in its result phase, flagged to hide its
                    // result when a placeholder was written.
                    fields.Push((opened.Instruction, true, kept));
                    continue;
                case '\x15' when fields.Count > 0:
                    fields.Pop();
                    continue;
            }
            // Before the separator, characters build the innermost field's instruction; after it,
            // a hidden result swallows them. A field without a separator therefore emits nothing
            // up to its end.
            if (fields.Count > 0)
            {
                var current = fields.Peek();
                if (!current.InResult) { current.Instruction.Append(ch); continue; }
                if (current.Suppressed) continue;
            }

            // Cell marks become tabs and line breaks become newlines. Other control characters,
            // apart from tab and paragraph mark, are dropped, and non-breaking spaces become
            // spaces.
            switch (ch)
            {
                case '\x07': builder.Append('\t'); break; // cell mark: tab
                case '\x0B': builder.Append('\n'); break; // line break
                default:
                    if (ch >= ' ' || ch == '\t' || ch == '\r') builder.Append(ch == '\xA0' ? ' ' : ch);
                    break;
            }
        }
        return builder.ToString();
    }

    // -- The story: paragraphs, tables, fields, images ---------------------

    /// <summary>
    /// Converts a range of the text into RichParagraphs. Table cell marks group
    /// paragraphs into a table, field results are kept as text unless the field becomes
    /// an object, and pictures are resolved through fSpec characters.
    /// </summary>
    private void ReadStory(int from, int to, List<RichParagraph> output, Func<string?> nextFootnote)
    {
        // current collects inlines until a paragraph mark. table and row are open only while
        // paragraphs flagged as in-table are being read.
        var current = new RichParagraph();
        // Handled marks a field whose result has been replaced by an object.
        var fields = new Stack<(StringBuilder Instruction, bool InResult, bool Handled)>();
        TableModel? table = null;
        TableRowModel? row = null;

        // True while any open field is still in its instruction or has a replaced result, so text
        // stays suppressed even inside a nested field that would otherwise show its result.
        bool Suppressing() => fields.Any(field => !field.InResult || field.Handled);

        // Closes an open table. A partly filled row is kept, and the table becomes a paragraph
        // holding a single TableObject unless it has no rows.
        void FlushTable()
        {
            if (table is null) return;
            if (row?.Cells is { Count: > 0 }) table.Rows.Add(row);
            if (table.Rows.Count > 0)
            {
                table.Normalize();
                var wrapper = new RichParagraph();
                wrapper.Inlines.Add(new TableObject(table));
                output.Add(wrapper);
            }
            table = null;
            row = null;
        }

        // Text of the cell being filled; paragraphs inside one cell are joined with newlines.
        var cell = new StringBuilder();
        var footnoteMarks = new Dictionary<int, int>();

        for (int cp = from; cp < to; cp++)
        {
            cp = NextCoveredCp(cp);
            if (cp >= to) break;
            // fc is the file offset that the formatting-run lookups use.
            var (ch, fc) = CharAt(cp);

            switch (ch)
            {
                case '\x13':
                    fields.Push((new StringBuilder(), false, false));
                    continue;
                case '\x14' when fields.Count > 0: // field separator starts the result
                    var opened = fields.Pop();
                    var parts = opened.Instruction.ToString().Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    var handled = false;
                    if (parts.Length > 0)
                    {
                        // TOC becomes a TableOfContentsObject, and MERGEFIELD with a name becomes
                        // a MergeFieldObject with quotes stripped, so " MERGEFIELD "Name" " gives
                        // Name. Their shown results are then suppressed. Other fields, including
                        // MERGEFIELD with no name, keep their result text.
                        switch (parts[0].ToUpperInvariant())
                        {
                            case "TOC":
                                current.Inlines.Add(new TableOfContentsObject(3));
                                handled = true;
                                break;
                            case "MERGEFIELD" when parts.Length > 1:
                                current.Inlines.Add(new MergeFieldObject(parts[1].Trim('"')));
                                handled = true;
                                break;
                            // other fields keep their result
                        }
                    }
                    fields.Push((opened.Instruction, true, handled));
                    continue;
                case '\x15' when fields.Count > 0: // field end
                    fields.Pop();
                    continue;
            }

            // Peek returns a copy of the tuple, but its StringBuilder is shared, so the append
            // reaches the field on the stack. Paragraph marks inside an instruction are collected
            // here too.
            if (fields.Count > 0 && !fields.Peek().InResult) { fields.Peek().Instruction.Append(ch); continue; }

            // Paragraph marks and cell marks end a paragraph. Their file offset finds the
            // paragraph run that supplies the format and the table flags.
            if (ch is '\r' or '\x07')
            {
                var run = FindRun(_paragraphRuns, fc);
                var (format, inTable, rowEnd) = ParagraphFormatFor(run, footnoteMarks);

                // Inside a table only the paragraph's PlainText goes into the current cell.
                if (inTable)
                {
                    table ??= new TableModel { HeaderRow = false };
                    if (current.Inlines.Count > 0 || current.PlainText.Length > 0)
                    {
                        if (cell.Length > 0) cell.Append('\n');
                        cell.Append(current.PlainText);
                    }
                    current = new RichParagraph();

                    // A cell mark closes the row when the paragraph run marks a row end, and
                    // otherwise closes the cell. Paragraph marks inside a cell only add to the
                    // cell text.
                    if (ch == '\x07')
                    {
                        // The row-end mark has no cell of its own, and any text gathered for it is
                        // discarded.
                        if (rowEnd)
                        {
                            if (row is not null) table.Rows.Add(row);
                            row = null;
                            cell.Clear();
                        }
                        else
                        {
                            row ??= new TableRowModel();
                            row.Cells.Add(cell.ToString());
                            cell.Clear();
                        }
                    }
                }
                else
                {
                    // Leaving the table closes it before the next ordinary paragraph is written.
                    FlushTable();
                    // An empty paragraph ending inside suppressed field content is dropped rather
                    // than producing a blank line.
                    if (Suppressing() && current.Inlines.Count == 0)
                    {
                        current = new RichParagraph();
                        continue;
                    }
                    current.Format = format;
                    output.Add(current);
                    current = new RichParagraph();
                }
                continue;
            }

            // Any remaining characters of field instructions or replaced results are dropped here.
            if (Suppressing()) continue; // field instructions and replaced results

            switch (ch)
            {
                case '\x00': continue;
                case '\x1F': continue;                       // optional hyphen
                // A page or section break first ends any non-empty paragraph, using the format of
                // the run at the break, and then adds a page-break paragraph.
                case '\x0C':                                 // page or section break
                    FlushTable();
                    if (current.Inlines.Count > 0)
                    {
                        var paragraphProperties = FindRun(_paragraphRuns, fc);
                        (current.Format, _, _) = ParagraphFormatFor(paragraphProperties, footnoteMarks);
                        output.Add(current);
                        current = new RichParagraph();
                    }
                    output.Add(RichParagraph.PageBreak());
                    continue;
                // Line breaks become a space in body text, whereas PlainText turns them into
                // newlines.
                case '\x0B': AppendText(current, " ", fc); continue; // line break
                case '\x02':                                 // autonumbered footnote mark
                    // Marks beyond the prepared footnotes add nothing.
                    var note = nextFootnote();
                    if (note is not null) current.Inlines.Add(new FootnoteObject(note));
                    continue;
                case '\x01':                                 // inline shape or picture
                    // Pictures that cannot be read, like every floating object, only count towards
                    // the import notice.
                    if (ReadInlinePicture(fc) is { } image) current.Inlines.Add(image);
                    else _skippedObjects++;
                    continue;
                case '\x08':                                 // floating object location
                    _skippedObjects++;
                    continue;
                // Character 0x1E is written as a non-breaking hyphen.
                case '\x1E': AppendText(current, "‑", fc); continue;
                case '\xA0': AppendText(current, " ", fc); continue; // non-breaking space
            }
            // Other control characters are ignored.
            if (ch >= ' ' || ch == '\t') AppendText(current, ch.ToString(), fc);
        }

        // An unfinished table is closed first. Text after the last paragraph mark is kept only if
        // it produced inlines.
        FlushTable();
        if (current.Inlines.Count > 0) output.Add(current);
    }

    /// <summary>
    /// Adds text with the character format found at its file offset. It extends the last TextRun
    /// when the formats compare equal, so consecutive characters form one run instead of one run
    /// per character.
    /// </summary>
    private void AppendText(RichParagraph paragraph, string text, int fc)
    {
        var format = CharacterFormatAt(fc);
        if (paragraph.Inlines.Count > 0
            && paragraph.Inlines[^1] is TextRun last
            && last.Format == format)
        {
            paragraph.Inlines[^1] = last with { Text = last.Text + text };
        }
        else paragraph.Inlines.Add(new TextRun(text, format));
    }

    /// <summary>
    /// Builds a format from the character run at fc by applying its sprms in order, so a later sprm
    /// of the same kind overwrites an earlier one. A missing or empty run gives
    /// CharacterFormat.Empty.
    /// </summary>
    private CharacterFormat CharacterFormatAt(int fc)
    {
        var run = FindRun(_characterRuns, fc);
        if (run is null || run.Sprms.Length == 0) return CharacterFormat.Empty;
        var format = CharacterFormat.Empty;

        ForEachSprm(run.Sprms, (opcode, operand) =>
        {
            switch (opcode)
            {
                // Toggle properties become true only for the values that IsToggleOn accepts. Any
                // other value leaves the property null rather than false.
                case 0x0835: format = format with { Bold = IsToggleOn(run.Sprms[operand]) ? true : null }; break;   // sprmCFBold
                case 0x0836: format = format with { Italic = IsToggleOn(run.Sprms[operand]) ? true : null }; break; // sprmCFItalic
                case 0x0837:                                  // sprmCFStrike
                case 0x2A53:                                  // sprmCFDStrike
                    format = format with { Strikethrough = IsToggleOn(run.Sprms[operand]) ? true : null }; break;
                case 0x2A3E:                                  // sprmCKul
                    // Any nonzero underline kind becomes plain underline.
                    format = format with { Underline = run.Sprms[operand] != 0 ? true : null }; break;
                case 0x2A48:                                  // sprmCIss
                    // 1 and 2 select superscript and subscript; other values clear the position.
                    format = format with { Baseline = run.Sprms[operand] switch
                    {
                        1 => BaselinePosition.Superscript,
                        2 => BaselinePosition.Subscript,
                        _ => null,
                    }}; break;
                case 0x4A43:                                  // sprmCHps, half-points of font size
                    // The operand is in half-points, so 21 gives 10.5 points. A size of 11 points
                    // (22 half-points) is left null, as is 0.
                    double size = U16(run.Sprms, operand) / 2.0;
                    format = format with { FontSize = size is > 0 and not (> 10.99 and < 11.01) ? size : null };
                    break;
                case 0x2A42:                                  // sprmCIco
                    // IcoColor yields null for indexes outside its table, which clears the colour.
                    format = format with { Color = IcoColor(run.Sprms[operand]) }; break;
                case 0x6870:                                  // sprmCCv, 24-bit color
                    // A colour is converted only when its fourth byte is 0, taking the bytes in
                    // order as hex: 12 34 56 00 becomes #123456.
                    if (run.Sprms[operand + 3] is 0)
                        format = format with { Color = $"#{run.Sprms[operand]:X2}{run.Sprms[operand + 1]:X2}{run.Sprms[operand + 2]:X2}" };
                    break;
                case 0x2A0C:                                  // sprmCHighlight
                    format = format with { Highlight = IcoColor(run.Sprms[operand]) }; break;
                case 0x4A4F:                                  // sprmCRgFtc0 (ASCII font)
                    // This is an index into the font table. An out-of-range index, or the theme's
                    // body font, leaves FontFamily unset.
                    var index = U16(run.Sprms, operand);
                    if (index < _fonts.Count && !string.Equals(_fonts[index], DocumentThemes.Default.BodyFont, StringComparison.OrdinalIgnoreCase))
                        format = format with { FontFamily = _fonts[index] };
                    break;
            }
        });
        return format;
    }

    /// <summary>Paragraph alignment, list membership, table placement and spacing from PAPX sprms.</summary>
    private (ParagraphFormat Format, bool InTable, bool RowEnd) ParagraphFormatFor(
        PropertyRun? run, Dictionary<int, int> numbered)
    {
        // Without a paragraph run the paragraph is plain Normal text outside any table.
        if (run is null) return (ParagraphFormat.Default, false, false);

        var style = "Normal";
        // The style is found by the run's istd. Ids 1 to 3 map to the matching headings, ids 4 to
        // 9 all collapse to Heading4, and 62 maps to Title. Any other id is mapped by name through
        // ParagraphStyles.FromWordStyle.
        if (_styles.TryGetValue(run.Style, out var baseStyle))
            style = baseStyle.StyleId switch
            {
                1 => "Heading1", 2 => "Heading2", 3 => "Heading3",
                >= 4 and <= 9 => "Heading4",
                62 => "Title",
                _ => ParagraphStyles.FromWordStyle(baseStyle.Name),
            };

        var alignment = ParagraphAlignment.Left;
        var inTable = false;
        var rowEnd = false;
        var listIndex = 0;
        var level = 0;
        double indent = 0;
        double? before = null, after = null;

        ForEachSprm(run.Sprms, (opcode, operand) =>
        {
            switch (opcode)
            {
                // Either opcode sets the alignment: 1 is centre, 2 right, 3 to 5 justify, and
                // anything else left.
                case 0x2403 or 0x2461: // sprmPJc, Justification
                    alignment = run.Sprms[operand] switch
                    {
                        1 => ParagraphAlignment.Center,
                        2 => ParagraphAlignment.Right,
                        >= 3 and <= 5 => ParagraphAlignment.Justify,
                        _ => ParagraphAlignment.Left,
                    };
                    break;
                case 0x2416: // sprmPFInTable
                    inTable = run.Sprms[operand] != 0; break;
                // Set on the paragraph whose cell mark closes a row; ReadStory then ends the row
                // instead of adding a cell.
                case 0x2417 or 0x664A: // sprmPFTtp, mark of a table row's end
                    rowEnd = run.Sprms[operand] != 0; break;
                case 0x460B: // sprmPIlfo, the list override
                    listIndex = U16(run.Sprms, operand); break;
                case 0x260A: // sprmPIlvl, the list level
                    // The level is clamped to 0–8 so it can index the nine-entry format array.
                    level = Math.Clamp((int)run.Sprms[operand], 0, 8); break;
                case 0x840F: // sprmPDxaLeft80
                case 0x845E: // sprmPDxaLeft
                    // The twip value is read as signed, and negative indents become 0.
                    indent = Math.Max(0, (short)U16(run.Sprms, operand) / (double)DocumentUnits.TwipsPerPoint); break;
                case 0xA413: // sprmPDyaBefore
                    // Spacing before and after is read unsigned, in twips, and divided into
                    // points.
                    before = U16(run.Sprms, operand) / (double)DocumentUnits.TwipsPerPoint; break;
                case 0xA414: // sprmPDyaAfter
                    after = U16(run.Sprms, operand) / (double)DocumentUnits.TwipsPerPoint; break;
            }
        });

        var list = ListKind.None;
        // listIndex is 1-based: 0 means no list, and 1 selects the first override's id. An unknown
        // index or list id falls back to format 0, so only format 23 gives a bulleted list and
        // every other format is numbered.
        if (listIndex > 0)
        {
            var format = listIndex - 1 < _listIds.Count && _listFormats.TryGetValue(_listIds[listIndex - 1], out var numberFormats)
                ? numberFormats[level] : 0;
            list = format == 23 ? ListKind.Bulleted : ListKind.Numbered;
            // The indent loses 18 points per level, with level 0 counting as one. A level-1 item
            // indented 54 points keeps 54 − 36 = 18.
            indent = Math.Max(0, indent - 18.0 * (level + 1));
        }

        var result = new ParagraphFormat
        {
            Style = style,
            Alignment = alignment,
            List = list,
            ListLevel = level,
            IndentLeft = Math.Round(indent, 1),
            SpaceBefore = before is { } b && Math.Abs(b - ParagraphStyles.DefaultSpaceBefore(style)) > 0.1 ? b : null,
            SpaceAfter = after is { } a && Math.Abs(a - ParagraphStyles.DefaultSpaceAfter(style)) > 0.1 ? a : null,
        };
        return (result, inTable, rowEnd);
    }

    /// <summary>
    /// Operands 1 and 129 mean on; 0, 128 and any other value count as off.
    /// </summary>
    private static bool IsToggleOn(byte flag) => flag is 1 or 129;

    /// <summary>Maps ico values — the classic Word colour palette — to hex.</summary>
    private static string? IcoColor(byte ico) => ico switch
    {
        1 => "#000000", 2 => "#0000FF", 3 => "#00FFFF", 4 => "#00FF00", 5 => "#FF00FF", 6 => "#FF0000",
        7 => "#FFFF00", 8 => "#FFFFFF", 9 => "#000080", 10 => "#008080", 11 => "#008000", 12 => "#800080",
        13 => "#800000", 14 => "#808000", 15 => "#808080", 16 => "#C0C0C0", _ => null,
    };

    // -- Embedded pictures --------------------------------------------------

    /// <summary>
    /// The OfficeArt object behind an fSpec character: a picture held in the data stream,
    /// found through the run's picture location.
    /// </summary>
    private ImageObject? ReadInlinePicture(int fc)
    {
        // The picture is found through the character run at the fSpec character's file offset. A
        // run without sprmCPicLocation yields null.
        var run = FindRun(_characterRuns, fc);
        if (run is null) return null;

        var location = -1;
        ForEachSprm(run.Sprms, (opcode, operand) =>
        {
            if (opcode == 0x6A03) location = I32(run.Sprms, operand); // sprmCPicLocation
        });
        // The location must leave room for a 68-byte header in the Data stream.
        if (location < 0 || location > _data.Length - 68) return null;

        try
        {
            // Picf: lcb, cbHeader, the mapping mode, then the picture's size in twips and
            // its scale in thousandths; the shape and the blip store entries follow.
            var picfSize = U16(_data, location + 4);
            var mfpMappingMode = U16(_data, location + 6);
            var imageWidth = U16(_data, location + 28);
            var imageHeight = U16(_data, location + 30);
            var scaleX = U16(_data, location + 32);
            var scaleY = U16(_data, location + 34);

            // The shape records start after the header size read at offset 4.
            var shape = location + picfSize;
            // With mapping mode 102, a length-prefixed name precedes the records and is skipped
            // using its length byte plus one.
            if (mfpMappingMode == 102 && shape < _data.Length) shape += 1 + _data[shape]; // a picture name comes first

            // The first 32-bit value is the total size, which bounds the record walk together with
            // the stream length.
            var end = location + I32(_data, location);
            // Each OfficeArt record has an 8-byte header: a version/instance word, a type word,
            // and a 32-bit length.
            while (shape + 8 <= Math.Min(end, _data.Length))
            {
                var type = U16(_data, shape + 2);
                var length = I32(_data, shape + 4);
                if (length < 0 || length > _data.Length - shape - 8) break;

                // Container and option records are skipped whole, by their length.
                if (type is 0xF004 or 0xF00B or 0xF122)           // SpContainer, Fopt, TertiaryFopt
                { shape += 8 + length; continue; }
                if (type == 0xF007)                               // FBSE: the blip store entry in front of the blip
                {
                    // The name length sits 33 bytes into the entry's data. The 8-byte header, 36
                    // fixed bytes and the name are skipped, so the embedded blip that follows is
                    // read next.
                    if (shape + 8 + 33 >= _data.Length) break;
                    var nameLength = _data[shape + 8 + 33];       // cbName
                    shape += 44 + nameLength;
                    continue;
                }
                // The first record that ReadBlip recognises ends the walk; unrecognised records
                // are stepped over.
                if (ReadBlip(shape, type) is { } blip)
                {
                    // The size from the header, scaled; without one, the image's own pixel size.
                    var width = imageWidth / (double)DocumentUnits.TwipsPerPoint * (scaleX > 0 ? scaleX / 1000.0 : 1);
                    var height = imageHeight / (double)DocumentUnits.TwipsPerPoint * (scaleY > 0 ? scaleY / 1000.0 : 1);
                    if (width <= 0 || height <= 0)
                    {
                        // Without a usable size, the image's own pixel size is converted at 0.75
                        // points per pixel; 200 by 150 is used when that size can't be read,
                        // giving 150 by 112.5 points.
                        var (pixelWidth, pixelHeight) = OpenXmlNames.ImagePixelSize(blip.Data) ?? (200, 150);
                        width = pixelWidth * 0.75;
                        height = pixelHeight * 0.75;
                    }
                    return new ImageObject(blip.Data, blip.ContentType, width, height);
                }
                shape += 8 + length;
            }
        }
        catch (ArgumentOutOfRangeException)
        {
            // A picture record whose length disagrees with the file is skipped rather
            // than allowed to abort the reader.
        }
        return null;
    }

    /// <summary>
    /// The picture an OfficeArt blip record carries. The bitmap blip formats begin with a
    /// 16-byte GUID, a one-byte tag and possibly a 16-byte second GUID before the file.
    /// </summary>
    private (byte[] Data, string ContentType)? ReadBlip(int position, int recordType)
    {
        // The instance is the upper 12 bits of the first header word, and it decides whether one
        // or two GUIDs precede the picture.
        var instance = U16(_data, position) >> 4;
        var dataLength = I32(_data, position + 4);
        var data = position + 8;

        int prefixLength;
        string contentType;
        switch (recordType)
        {
            case 0xF01E: // PNG
                // 17 bytes are one GUID plus the tag byte, and 33 adds the second GUID; specific
                // instance values for each format select the longer form.
                prefixLength = instance == 0x06E1 ? 33 : 17;
                contentType = "image/png";
                break;
            case 0xF01D or 0xF02A: // JPEG, CMYK JPEG
                prefixLength = instance is 0x046B or 0x06E3 ? 33 : 17;
                contentType = "image/jpeg";
                break;
            case 0xF01F: // DIB, which is the BMP minus its 14-byte file header
                prefixLength = instance == 0x07A9 ? 33 : 17;
                contentType = "image/bmp";
                break;
            default:
                return null;
        }
        // Data running past the stream, or no bytes after the prefix, gives null.
        if (dataLength > _data.Length - data || dataLength <= prefixLength) return null;

        var bytes = _data.AsSpan(data + prefixLength, dataLength - prefixLength).ToArray();

        // The bitmap file header is rebuilt: 'BM', the total file size at offset 2, and at offset
        // 10 the offset of the pixels, which follow the DIB header and any palette. An 8-bit
        // bitmap with a 40-byte header has 256 × 4 = 1024 palette bytes, so its pixels start at 14
        // + 40 + 1024 = 1078.
        if (recordType == 0xF01F) // restore the file header the DIB dropped
        {
            var file = new byte[14 + bytes.Length];
            file[0] = (byte)'B'; file[1] = (byte)'M';
            BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(2), file.Length);
            var dibHeader = BinaryPrimitives.ReadInt32LittleEndian(bytes);
            // The bit count is the 16-bit field 14 bytes into the DIB header. A count of 8 bits or
            // fewer implies a full palette of 4-byte entries.
            var bitCount = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(14));
            var palette = bitCount <= 8 ? (1 << bitCount) * 4 : 0;
            BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(10), 14 + dibHeader + palette);
            bytes.CopyTo(file, 14);
            bytes = file;
        }

        return (bytes, contentType);
    }

    /// <summary>
    /// Out-of-range reads yield 0 instead of throwing, and the parsers treat that 0 as an absent or
    /// empty value.
    /// </summary>
    private static ushort U16(byte[] data, int offset) =>
        offset >= 0 && offset + 2 <= data.Length ? BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset)) : (ushort)0;

    /// <summary>
    /// Same rule for signed 32-bit values.
    /// </summary>
    private static int I32(byte[] data, int offset) =>
        offset >= 0 && offset + 4 <= data.Length ? BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset)) : 0;

    /// <summary>
    /// A span [CpStart, CpEnd) of text positions stored from file offset Fc: one byte per character
    /// when Compressed, otherwise two.
    /// </summary>
    private sealed record Piece(int CpStart, int CpEnd, int Fc, bool Compressed);

    /// <summary>
    /// A span [FcStart, FcEnd) of WordDocument bytes, with its raw sprms and, for paragraph runs,
    /// the style istd (0 for character runs).
    /// </summary>
    private sealed record PropertyRun(int FcStart, int FcEnd, byte[] Sprms, int Style);
}
