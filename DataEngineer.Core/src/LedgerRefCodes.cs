/*
 * Gives documents and their invoices ledger reference codes of the form "<prefix>.<n>", stores
 * them in files next to each PDF, and draws them onto the PDF pages with PdfSharpCore. Assign
 * groups invoice fills by PDF and gives each invoice a code. It reuses a code from the
 * ".ledgerrefs" file, or the document's lone older stamp, when the prefix matches. Otherwise it
 * takes the lowest sequence free across every library document. Beside each PDF live a
 * ".ledgerstamp" main code, a ".ledgerstamp.pdfmarked" record of which code is drawn on which
 * page, the ".ledgerrefs" list, a ".ledgerorig" copy kept before the first drawing, and a
 * ".ledgerwrites" log of drawn labels. Erasing restores the kept copy and redraws the logged
 * labels that remain, or paints white boxes when no copy exists.
 */
using System.Globalization;
using System.IO;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;

namespace DataEngineer.Core;

public static class LedgerRefCodes {
	/// <summary>
	/// One drawn label as kept in the writes log: a 1-based page, the box in bottom-up PDF points,
	/// the text, and a colour where 0 means plain black.
	/// </summary>
	private readonly record struct PlacedWrite(
		int Page,
		PdfRect Bounds,
		string Text,
		int Argb = 0);

	/// <summary>
	/// The prefix is normalized first, so Code(" INV..A. ", 7) gives "INV.A.7".
	/// </summary>
	public static string Code(string prefix, int sequence)
		=> $"{NormalizePrefix(prefix)}.{sequence}";

	/// <summary>
	/// One invoice's ref as held in the ".ledgerrefs" file; Key is the trimmed Invoice No or
	/// "row:&lt;excel row&gt;".
	/// </summary>
	private sealed class InvoiceRef(string key, int page, string code, PdfRect? head) {
		public string Key { get; } = key;
		public int Page { get; } = page;
		public string Code { get; } = code;
		/// <summary>
		/// Uses the same size floor as ReadInvoiceRefs (width 2, height 1), so a degenerate head
		/// box is stored as null.
		/// </summary>
		public PdfRect? Head { get; } = head is { Width: >= 2, Height: >= 1 } ? head : null;
	}

	public static void Assign(
		IReadOnlyList<InvoiceFill> fills,
		string prefix,
		int start) {
		// A prefix that normalizes to empty makes the whole call do nothing, unlike
		// AssignToDocument which falls back to "REF".
		prefix = NormalizePrefix(prefix);
		if (prefix.Length == 0) return;

		// Built once before the loop and grown as codes are handed out, so two documents in one
		// call never receive the same sequence.
		var used = UsedSequences(prefix);
		int next = Math.Max(1, start);

		// Fills without a document are ignored; grouping by full path, case-insensitively, makes
		// all fills of one PDF share one set of refs.
		foreach (var group in fills
				.Where(f => f.Document != null)
				.GroupBy(f => f.Document!.FullPath, StringComparer.OrdinalIgnoreCase)) {
			var doc = group.First().Document!;
			// Refs from an earlier run; a key found here keeps its code, so running again does not
			// renumber invoices.
			var old = ReadInvoiceRefs(doc.FullPath);
			// The document's single older stamp, from LedgerStamp or the sidecar; it is used only
			// when the document has no refs file yet.
			string legacyV2 = ExistingCode(doc);
			bool legacyV2Used = false;
			var refs = new List<InvoiceRef>();
			// Several fills with the same key get one ref; the first one in page order decides its
			// page and head box.
			var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			// Invoice-No page order only: one ascending map for this document (1 first …).
			var rows = group
				. Where(f => !string.IsNullOrWhiteSpace(f.InvoiceNo))
				. OrderBy(f => f.InvoiceNoPage > 0 ? f.InvoiceNoPage : int.MaxValue)
				.ThenBy(f => f.ExcelRow)
				.ToList();
			if (rows.Count == 0)
				// no Invoice No cells at all -> keep original row grouping
				rows = group.OrderBy(f => f.ExcelRow).ToList();
			foreach (var fill in rows) {
				string key = InvoiceKey(fill);
				if (!seen.Add(key)) continue;
				// An Invoice-No page of 0 or less is stored as page 1.
				int page = fill.InvoiceNoPage > 0 ? fill.InvoiceNoPage : 1;
				var prior = old.FirstOrDefault(
					s => s.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
				string code;
				// A prior code under another prefix is not kept; the invoice gets a new code in
				// the current prefix.
				if (prior is { } && BelongsToPrefix(prior.Code, prefix)) {
					code = prior.Code;
				} else if (!legacyV2Used && old.Count == 0
					&& !string.IsNullOrWhiteSpace(legacyV2) && BelongsToPrefix(legacyV2, prefix)) {
					// v2 migration: the file's lone legacy stamp becomes the first (lowest)
					// invoice's ref, so it is preserved instead of being renamed blank away.
					code = legacyV2.Trim();
					legacyV2Used = true;
				} else {
					while (used.Contains(next)) next++;
					code = Code(prefix, next);
					used.Add(next);
					next++;
				}
				// Reused and older codes are recorded too, so later documents in this call skip
				// their numbers.
				if (TryParseSequence(prefix, code, out int seq)) used.Add(seq);
				refs.Add(new InvoiceRef(key, page, code, fill.InvoiceNoBounds));
			}
			// A second pass over every fill in the group: a fill whose key got no ref keeps its
			// ReferenceLabel unchanged. This happens to a blank-invoice fill when other rows have
			// numbers.
			foreach (var fill in group) {
				string key = InvoiceKey(fill);
				var hit = refs.FirstOrDefault(
					a => a.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
				if (hit is not null) fill.ReferenceLabel = hit.Code;
			}

			if (refs.Count > 0) {
				// The first ref in page order becomes the document's main stamp; WriteInvoiceRefs
				// also copies it into the sidecar.
				doc.LedgerStamp = refs[0].Code;
				WriteInvoiceRefs(doc.FullPath, refs);
				StampInvoices(doc.FullPath, refs);
			}
		}
		// A failed library save is ignored; the files already written beside the PDF remain.
		try { DocumentLibrary.Save(); } catch { }
	}

	// One stamp per document (initial pack set / accepted invoices).
	public static string AssignToDocument(
		ImportedDocument doc,
		string prefix,
		int start) {
		prefix = NormalizePrefix(prefix);
		if (prefix.Length == 0) prefix = "REF";
		// Reuse only an existing ref that matches THIS prefix.
		string existing = ExistingCode(doc);
		// Example: an existing "REF.4" under prefix "REF" is kept; an existing "OLD.4" leads to a
		// new number from NextSequence.
		string code = !string.IsNullOrWhiteSpace(existing) && BelongsToPrefix(existing, prefix)
			? existing.Trim()
			: Code(prefix, NextSequence(prefix, start));
		// Sets LedgerStamp, writes the sidecar and draws on the first page; that drawing happens
		// only while no marker file exists.
		Apply(doc, code);
		try { DocumentLibrary.Save(); } catch { }
		return code;
	}

	/// <summary>
	/// Returns the lowest number, at least max(1, start), that no library code under this prefix
	/// uses. It reserves nothing: the number counts as used only once a code with it is stored.
	/// </summary>
	public static int NextSequence(string prefix, int start) {
		prefix = NormalizePrefix(prefix);
		var used = UsedSequences(prefix);
		int next = Math.Max(1, start);
		while (used.Contains(next)) next++;
		return next;
	}

	/// <summary>
	/// Null becomes empty, runs of dots collapse and edge dots are dropped, so " A..B. " becomes
	/// "A.B".
	/// </summary>
	public static string NormalizePrefix(string prefix) {
		string p = (prefix ?? "").Trim();
		while (p.Contains("..", StringComparison.Ordinal)) p = p.Replace("..", ".", StringComparison.Ordinal);
		return p.Trim('.');
	}

	// Track EVERY sequence in this prefix band, including non-contiguous (e.g. 2, 5).
	private static HashSet<int> UsedSequences(string prefix) {
		// Collects sequences from each document's LedgerStamp, its sidecar and every code in its
		// refs file; codes under other prefixes or with non-numeric tails are ignored.
		var used = new HashSet<int>();
		try {
			foreach (var d in DocumentLibrary.Documents) {
				Add(ExistingCode(d));
				Add(d.LedgerStamp);
				foreach (var r in ReadInvoiceRefs(d.FullPath)) Add(r.Code);
			}
		} catch { }
		return used;

		void Add(string? code) {
			if (TryParseSequence(prefix, code, out int seq)) used.Add(seq);
		}
	}

	private static void Apply(ImportedDocument doc, string code) {
		doc.LedgerStamp = code;
		WriteSidecar(doc.FullPath, code);
		StampPdf(doc.FullPath, code);
	}

	/// <summary>
	/// LedgerStamp wins over the sidecar; with neither present this returns null despite the string
	/// type.
	/// </summary>
	private static string ExistingCode(ImportedDocument doc) {
		if (!string.IsNullOrWhiteSpace(doc.LedgerStamp)) return doc.LedgerStamp.Trim();
		return ReadSidecar(doc.FullPath);
	}

	// Require the "<prefix>." prefix exactly (case-insensitive).
	private static bool BelongsToPrefix(string code, string prefix)
		=> code.StartsWith(prefix + ".", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Matches "&lt;prefix&gt;." case-insensitively, then parses the rest. With prefix "INV", "
	/// inv.12 " gives 12, while "INV.A.3" and "INV.12a" fail, so a longer prefix never uses the
	/// shorter one's numbers.
	/// </summary>
	private static bool TryParseSequence(string prefix, string code, out int sequence) {
		sequence = 0;
		if (string.IsNullOrWhiteSpace(code)) return false;
		string trimmed = code.Trim();
		string head = prefix + ".";
		if (!trimmed.StartsWith(head, StringComparison.OrdinalIgnoreCase)) return false;
		return int.TryParse(
			trimmed[head.Length..],
			NumberStyles.Integer,
			CultureInfo.InvariantCulture,
			out sequence);
	}

	/// <summary>
	/// A ref still waiting to be drawn, with its 1-based page.
	/// </summary>
	public readonly record struct PageStamp(int Page, string Code, PdfRect? Head);

	public static string? ReadStamp(ImportedDocument doc) {
		// Returns the first pending stamp on page 1, else the only pending one, else null; a fully
		// marked document therefore gives null.
		var stamps = ReadPageStamps(doc);
		foreach (var p in stamps) if (p.Page <= 1) return p.Code;
		return stamps.Count == 1 ? stamps[0].Code : null;
	}

	public static IReadOnlyList<PageStamp> ReadPageStamps(ImportedDocument? doc) {
		if (doc is null) return [];
		var marks = ReadMarks(doc.FullPath);
		var refs = ReadInvoiceRefs(doc.FullPath);
		// Without a refs file the document's single code is pending unless the marker file already
		// lists it.
		if (refs.Count == 0) {
			string code = !string.IsNullOrWhiteSpace(doc.LedgerStamp)
				? doc.LedgerStamp.Trim()
				: ReadSidecar(doc.FullPath)!;
			return string.IsNullOrWhiteSpace(code) || marks.ContainsKey(code)
				? []
				: [new PageStamp(1, code, null)];
		}
		var pending = new List<PageStamp>();
		foreach (var item in refs) {
			int page = item.Page > 0 ? item.Page : 1;
			// A code counts as done only when it is marked on this same page; a code marked
			// elsewhere is listed again.
			if (!marks.TryGetValue(item.Code, out int markedPage) || markedPage != page)
				pending.Add(new PageStamp(page, item.Code, null));
		}
		return pending;
	}

	// Stamp area along the TOP strip, pushed right; further stamps on the same page
	// stack downwards so none paints over another.
	public static PdfRect Place(
			double pageWidth,
			double pageHeight,
			string code,
			PdfRect? head,
			int stack)
		=> new() {
			X = Math.Max(8, pageWidth - Math.Max(84, code.Length * 5.8) - 10),
			Y = Math.Max(8, pageHeight - 18 - stack * 14),
			// placed mark = bbox the viewer hit-tests; same as the drawn label
			Width = Math.Max(84, code.Length * 5.8),
			Height = 12,
		};

	private static bool IsPdfMarkedWith(string pdfPath, string code)
		=> ReadMarks(pdfPath).ContainsKey(code);

	/// <summary>
	/// StampPdf writes this single-code form; ReadMarks parses only the "plain-black-v4:" list form
	/// and reads this one as no marks.
	/// </summary>
	private static string MarkerTag(string code) => "plain-black-v2:" + code;

	private static string MarkerPath(string pdfPath) {
		// An empty result means "no marker" to every caller.
		if (string.IsNullOrWhiteSpace(pdfPath)) return "";
		return pdfPath + ".ledgerstamp.pdfmarked";
	}

	private static string SidecarPath(string pdfPath) {
		if (string.IsNullOrWhiteSpace(pdfPath)) return "";
		return pdfPath + ".ledgerstamp";
	}

	private static void WriteSidecar(string pdfPath, string code) {
		try {
			string p = SidecarPath(pdfPath);
			if (p.Length == 0) return;
			File.WriteAllText(p, code, System.Text.Encoding.UTF8);
		} catch { /* sidecar is best-effort; PDF stamp still applied */ }
	}

	/// <summary>
	/// Returns the trimmed file text, or null when the path is blank, the file is missing or
	/// reading fails.
	/// </summary>
	private static string? ReadSidecar(string pdfPath) {
		try {
			string p = SidecarPath(pdfPath);
			if (p.Length == 0 || !File.Exists(p)) return null;
			return File.ReadAllText(p, System.Text.Encoding.UTF8).Trim();
		} catch { return null; }
	}

	// Draw the ref at the top-right of page 0.
	private static void StampPdf(string pdfPath, string code) {
		if (string.IsNullOrWhiteSpace(pdfPath) || !File.Exists(pdfPath)) return;
		if (!pdfPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) return;
		try {
			string marker = MarkerPath(pdfPath);
			string tag = MarkerTag(code);
			// Any existing marker stops the drawing, whatever code it names, so a new code on a
			// marked file only updates LedgerStamp and the sidecar.
			if (File.Exists(marker)) return;
			using var doc = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Modify);
			if (doc.PageCount < 1) return;
			var page = doc.Pages[0];
			using var gfx = XGraphics.FromPdfPage(page);
			var font = new XFont("Arial", 8, XFontStyle.Regular);
			var size = gfx.MeasureString(code, font);
			// XGraphics measures from the top-left, so this right-aligns the text 14 points from
			// the edge with its baseline 12 points below the top.
			double x = page.Width.Point - size.Width - 14;
			double y = 12; // TOP, along the top strip
			// no opaque box: it buried wrapped line-2 text; strip is ink-free elsewhere
			gfx.DrawString(code, font, XBrushes.Black, x, y);
			// The marker is written only after a successful save, so a failed save allows a later
			// attempt.
			doc.Save(pdfPath);
			File.WriteAllText(marker, tag, System.Text.Encoding.UTF8);
		} catch { /* stamping is best-effort; tracker never blocks */ }
	}

	// Key per invoice: the Invoice No, else the Excel row.
	private static string InvoiceKey(InvoiceFill fill) {
		// Example: a blank Invoice No on Excel row 17 gives the key "row:17".
		string invoiceNo = (fill.InvoiceNo ?? "").Trim();
		return invoiceNo.Length > 0
			? invoiceNo
			: "row:" + fill.ExcelRow;
	}

	private static string? InvoiceRefsPath(string pdfPath)
		=> string.IsNullOrWhiteSpace(pdfPath) ? null : pdfPath + ".ledgerrefs";

	// One line per invoice: code, page, key and an optional head rect.
	private static List<InvoiceRef> ReadInvoiceRefs(string pdfPath) {
		// Format per line, tab-separated: code, page, key, and optionally x, y, width, height.
		// Blank lines, lines starting with '#', and lines with fewer than three columns are
		// skipped. A bad page number becomes 1.
		var list = new List<InvoiceRef>();
		try {
			string? path = InvoiceRefsPath(pdfPath);
			if (path is null || !File.Exists(path)) return list;
			foreach (string line in File.ReadAllLines(path)) {
				string t = line.Trim();
				if (t.Length == 0 || t[0] == '#') continue;
				var cols = t.Split('\t');
				if (cols.Length < 3) continue;
				string code = cols[0].Trim();
				int page = int.TryParse(cols[1], out int parsedPage) ? parsedPage : 1;
				string key = cols[2].Trim();
				PdfRect? head = null;
				if (cols.Length >= 7
					&& double.TryParse(cols[3],
						NumberStyles.Float, CultureInfo.InvariantCulture, out double hx)
					&& double.TryParse(cols[4],
						NumberStyles.Float, CultureInfo.InvariantCulture, out double hy)
					&& double.TryParse(cols[5],
						NumberStyles.Float, CultureInfo.InvariantCulture, out double hw)
					&& double.TryParse(cols[6],
						NumberStyles.Float, CultureInfo.InvariantCulture, out double hh)
					&& hw >= 2 && hh >= 1)
					head = new PdfRect { X = hx, Y = hy, Width = hw, Height = hh };
				// Entries without a code or key are dropped, since Assign matches refs by key.
				if (code.Length == 0 || key.Length == 0) continue;
				list.Add(new InvoiceRef(key, page, code, head));
			}
		} catch { }
		return list;
	}

	/// <summary>
	/// Tabs in keys become spaces so reading back splits into the same columns; the whole file is
	/// rewritten each time.
	/// </summary>
	private static void WriteInvoiceRefs(string pdfPath, IReadOnlyList<InvoiceRef> refs) {
		try {
			string? path = InvoiceRefsPath(pdfPath);
			if (path is null) return;
			var lines = new List<string>(refs.Count);
			foreach (var r in refs) {
				if (r.Head is { } h)
					lines.Add(string.Concat(
						r.Code, "\t", r.Page, "\t", r.Key.Replace('\t', ' '),
						FormattableString.Invariant($"\t{h.X:0.###}\t{h.Y:0.###}\t{h.Width:0.###}\t{h.Height:0.###}")));
				else
					lines.Add(r.Code + "\t" + r.Page + "\t" + r.Key.Replace('\t', ' '));
			}
			File.WriteAllLines(path, lines, System.Text.Encoding.UTF8);
			// Legacy v2-style row lookup still points at the main code.
			if (refs.Count > 0) WriteSidecar(pdfPath, refs[0].Code);
		} catch { }
	}

	// One ref code can be re-stamped on another page (move). Key=code, Value=page.
	private static Dictionary<string, int> ReadMarks(string pdfPath) {
		// Parses "plain-black-v4:A.1@1;A.2@3" into {A.1: 1, A.2: 3}, case-insensitive on codes.
		// The split is at the last '@'; an empty code is skipped, a bad page becomes 1, and a
		// later duplicate overwrites an earlier one.
		var set = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		try {
			string marker = MarkerPath(pdfPath);
			if (marker.Length == 0 || !File.Exists(marker)) return set;
			string tag = File.ReadAllText(marker, System.Text.Encoding.UTF8).Trim();
			if (!tag.StartsWith("plain-black-v4:", StringComparison.OrdinalIgnoreCase)) return set;
			foreach (string part in tag["plain-black-v4:".Length..].Split(';', StringSplitOptions.RemoveEmptyEntries)) {
				int at = part.LastIndexOf('@');
				if (at <= 0) continue;
				string code = part[..at].Trim();
				int page = int.TryParse(part[(at + 1)..], out int parsedPage) ? parsedPage : 1;
				if (code.Length > 0) set[code] = page;
			}
		} catch { }
		return set;
	}

	private static void WriteMarks(string pdfPath, IReadOnlyDictionary<string, int> marks) {
		// Unlike the other file helpers this does not catch errors; its callers decide what a
		// failure does.
		string marker = MarkerPath(pdfPath);
		if (marker.Length == 0) return;
		string tag = string.Join(";", marks.Select(
			pair => pair.Key + "@" + pair.Value));
		File.WriteAllText(marker, "plain-black-v4:" + tag, System.Text.Encoding.UTF8);
	}

	// place where the reader drew the ref text (top-left)
	public static PdfRect StampAt(PdfRect bounds, string code) {
		// Width grows 5.8 points per character with an 84-point floor, so up to 14 characters use
		// 84 and 20 characters use 116.
		double width = Math.Max(84, (code ?? "").Length * 5.8);
		// Example: bounds X 50, Y 700, Height 10 give a top of 710 and a 12-point box at X 50, Y
		// 698; X and Y never go below 8.
		double bottom = bounds.Height >= 1
			? bounds.Y + bounds.Height // viewer PDF-points rect: Y = bottom, height up
			: bounds.Y + 12;           // legacy guess: top-left origin
		return new PdfRect {
			X = Math.Max(8, bounds.X),
			Y = Math.Max(8, bottom - 12), // keep baseline 12 above bottom
			Width = width,
			Height = 12,
		};
	}

	// Add ANOTHER editable mark. First use on a file keeps the untouched source so
	// "Remove" can rebuild from zero; every placement (editor color) is remembered.
	public static bool WritePlacedText(
		string pdfPath,
		int page,
		PdfRect bounds,
		string text,
		int argb = 0) {
		// Returns false, drawing nothing, for a missing or non-PDF file, a page below 1 or a blank
		// text.
		string label = (text ?? "").Trim();
		if (string.IsNullOrWhiteSpace(pdfPath) || !File.Exists(pdfPath)) return false;
		if (!pdfPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) return false;
		if (page < 1 || label.Length == 0) return false;
		var place = StampAt(bounds, label);
		// Only the first call on a file copies it, so the copy stays free of any label.
		KeepOriginal(pdfPath);
		if (!DrawStamps(pdfPath, [new PlacedWrite(page, place, label, argb)])) return false;
		// Logged only after the draw succeeded; RememberWrite skips an entry with the same text
		// and nearly the same box.
		RememberWrite(pdfPath, page, place, label, argb);
		return true;
	}

	// Remove the selected copy only: rebuild an unmarked PDF from the kept original, then
	// re-draw every other copy. No original backup → paint over each bounds.
	public static bool ErasePlacedTexts(
		string pdfPath,
		IReadOnlyList<(int Page, PdfRect Bounds, string Text)> stamps) {
		if (string.IsNullOrWhiteSpace(pdfPath) || !File.Exists(pdfPath) || stamps.Count == 0)
			return false;
		if (!pdfPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) return false;
		var writes = ReadWrites(pdfPath);
		// SameWrite matches on page plus either equal text or a near-equal box, so removing one
		// text removes every copy of that text on that page.
		var remain = writes.Where(w => !stamps.Any(s => SameWrite(w, s.Page, s.Bounds, s.Text))).ToList();
		if (File.Exists(OriginalPath(pdfPath)) && writes.Count > 0) {
			// Order matters: restore the clean copy, redraw what remains, then rewrite the log and
			// marks. A failure returns false before the log changes.
			if (!ReplaceWithOriginal(pdfPath)) return false;
			if (remain.Count > 0 && !DrawStamps(pdfPath, remain)) return false;
			SaveWrites(pdfPath, remain);
			RefreshMarks(pdfPath, remain);
			return true;
		}
		// No kept copy: each label is hidden under a white box; a box narrower than 1 point is
		// rebuilt with StampAt from the text.
		bool did = false;
		foreach (var item in stamps) {
			var place = item.Bounds.Width >= 1 ? item.Bounds : StampAt(item.Bounds, item.Text);
			if (CoverStamp(pdfPath, item.Page, place)) did = true;
		}
		// The log changes only if at least one box was painted.
		if (did) SaveWrites(pdfPath, remain);
		return did;
	}

	// Re-apply every invoice's ref (idempotent: skip codes already marked on disk).
	private static void StampInvoices(string pdfPath, IReadOnlyList<InvoiceRef> refs) {
		if (string.IsNullOrWhiteSpace(pdfPath) || !File.Exists(pdfPath)) return;
		if (!pdfPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) return;
		try {
		var marked = ReadMarks(pdfPath);
		// A code already marked on its own page is skipped, so running this twice never draws a ref
		// twice.
		var pending = refs.Where(item => !marked.TryGetValue(item.Code, out int markedPage)
			|| markedPage != Math.Max(1, item.Page)).ToList();
		if (pending.Count == 0) return;
		// Keep the untouched original before drawing so a removal can restore it
		KeepOriginal(pdfPath);
		using var doc = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Modify);
		if (doc.PageCount < 1) return;
		// stamps STACK on shared pages (stable per-page slot), never draw
		// exactly on each other and become unreadable.
		var slot = new Dictionary<int, int>();
		var all = new List<PlacedWrite>();
		var taken = ReadWrites(pdfPath);
		foreach (var item in pending) {
			// Out-of-range pages are clamped: page 5 of a three-page PDF draws on page 3, and page
			// 0 draws on page 1.
			int p = Math.Clamp(item.Page - 1, 0, doc.PageCount - 1);
			PdfPage page = doc.Pages[p];
			int key = p + 1;
			// Checked again with the clamped page, and after earlier items in this loop updated
			// marked, so one code is never drawn twice on a page.
			if (marked.TryGetValue(item.Code, out int donePage) && donePage == key) continue;
			// The slot counts stamps on each page in this run and skips boxes already used by
			// earlier labels, so the second stamp on a page sits 14 points lower than the first.
			slot.TryGetValue(key, out int stack);
			var place = Place(page.Width.Point, page.Height.Point, item.Code, null, stack);
			// Also steps down past logged labels that overlap horizontally and lie within 12
			// points vertically. On an 842-point page stack 0 gives Y 824 and stack 1 gives Y 810,
			// and the loop stops once Y reaches the floor of 8.
			while (place.Y > 8 && taken.Any(w => w.Page == key && Math.Abs(w.Bounds.Y - place.Y) < 12
				&& w.Bounds.X < place.X + place.Width && place.X < w.Bounds.X + w.Bounds.Width))
				place = Place(page.Width.Point, page.Height.Point, item.Code, null, ++stack);
			slot[key] = stack + 1;
			DrawStamp(page, place, item.Code);
			marked[item.Code] = key;
			all.Add(new PlacedWrite(key, place, item.Code));
		}
		// Save first, then the marks in the v4 list form, then the log, so marks and log describe
		// a saved PDF.
		doc.Save(pdfPath);
		WriteMarks(pdfPath, marked);
		foreach (var w in all) RememberWrite(pdfPath, w.Page, w.Bounds, w.Text);
		} catch { }
	}

	private static string OriginalPath(string pdfPath) => pdfPath + ".ledgerorig";

	private static string WritesPath(string pdfPath) => pdfPath + ".ledgerwrites";

	private static void KeepOriginal(string pdfPath) {
		try {
			string orig = OriginalPath(pdfPath);
			// Never overwrites an existing copy; a failed copy is ignored, and ErasePlacedTexts
			// then falls back to white boxes.
			if (!File.Exists(orig)) File.Copy(pdfPath, orig, overwrite: false);
		} catch { }
	}

	private static bool ReplaceWithOriginal(string pdfPath) {
		string orig = OriginalPath(pdfPath);
		// Retries an IOException seven times with 150 ms waits; the eighth failure or any other
		// error returns false.
		for (int i = 0; i < 8; i++) {
			try {
				File.Copy(orig, pdfPath, overwrite: true);
				return true;
			} catch (IOException) when (i < 7) { Thread.Sleep(150); } catch { return false; }
		}
		return false;
	}

	private static void RememberWrite(
		string pdfPath,
		int page,
		PdfRect bounds,
		string text,
		int argb = 0) {
		var all = ReadWrites(pdfPath);
		// Passing "" makes SameWrite compare only page and box, so a duplicate needs the same text
		// and nearly the same position.
		if (all.Any(w => w.Text.Equals((text ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
			&& SameWrite(w, page, bounds, ""))) return;
		all.Add(new PlacedWrite(page, bounds, text, argb));
		SaveWrites(pdfPath, all);
	}

	/// <summary>
	/// Log line format: page, x, y, width, height, text, and optionally an ARGB value in hex;
	/// malformed rows and boxes under 1 point are skipped.
	/// </summary>
	private static List<PlacedWrite> ReadWrites(string pdfPath) {
		var list = new List<PlacedWrite>();
		try {
			string log = WritesPath(pdfPath);
			if (!File.Exists(log)) return list;
			foreach (string line in File.ReadAllLines(log)) {
				var cols = line.Split('\t');
				if (cols.Length < 6) continue;
				if (!int.TryParse(cols[0], out int page)) continue;
				if (!double.TryParse(
						cols[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double x))
					continue;
				if (!double.TryParse(
						cols[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
					continue;
				if (!double.TryParse(
						cols[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double w))
					continue;
				if (!double.TryParse(
						cols[4], NumberStyles.Float, CultureInfo.InvariantCulture, out double h))
					continue;
				string text = cols[5].Trim();
				if (text.Length == 0 || w < 1 || h < 1) continue;
				int argb = 0;
				// A missing or unreadable colour leaves argb at 0, which DrawStamp treats as
				// black.
				if (cols.Length >= 7)
					_ = int.TryParse(
						cols[6],
						NumberStyles.HexNumber,
						CultureInfo.InvariantCulture,
						out argb);
				list.Add(new PlacedWrite(
					page,
					new PdfRect { X = x, Y = y, Width = w, Height = h },
					text,
					argb));
			}
		} catch { }
		return list;
	}

	/// <summary>
	/// An empty list deletes the log, so no file and an empty log mean the same.
	/// </summary>
	private static void SaveWrites(string pdfPath, IReadOnlyList<PlacedWrite> writes) {
		try {
			string log = WritesPath(pdfPath);
			if (writes.Count == 0) {
				if (File.Exists(log)) File.Delete(log);
				return;
			}
			File.WriteAllLines(log,
				writes.Select(w => FormattableString.Invariant(
					$"{w.Page}\t{w.Bounds.X:0.###}\t{w.Bounds.Y:0.###}\t{w.Bounds.Width:0.###}\t{w.Bounds.Height:0.###}\t{w.Text.Replace('\t', ' ')}\t{w.Argb:X8}")),
				System.Text.Encoding.UTF8);
		} catch { }
	}

	/// <summary>
	/// Positions may differ by under 2 points and sizes by under 4; text, when given, matches
	/// case-insensitively on its own.
	/// </summary>
	private static bool SameWrite(PlacedWrite write, int page, PdfRect bounds, string text) {
		if (write.Page != page) return false;
		string t = (text ?? "").Trim();
		if (t.Length > 0 && write.Text.Equals(t, StringComparison.OrdinalIgnoreCase)) return true;
		return Math.Abs(write.Bounds.X - bounds.X) < 2
			&& Math.Abs(write.Bounds.Y - bounds.Y) < 2
			&& Math.Abs(write.Bounds.Width - bounds.Width) < 4
			&& Math.Abs(write.Bounds.Height - bounds.Height) < 4;
	}

	private static void RefreshMarks(string pdfPath, IReadOnlyList<PlacedWrite> remain) {
		// Rebuilds the marks from remaining logged labels whose text is a ref code; freely placed
		// labels never enter the marks.
		var refs = ReadInvoiceRefs(pdfPath);
		var marks = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		foreach (var write in remain)
			if (refs.Any(r => r.Code.Equals(write.Text, StringComparison.OrdinalIgnoreCase)))
				marks[write.Text] = write.Page;
		if (marks.Count == 0) {
			// no ref is marked any more: drop the marker file.
			string marker = MarkerPath(pdfPath);
			try { if (marker.Length > 0 && File.Exists(marker)) File.Delete(marker); } catch { }
			return;
		}
		WriteMarks(pdfPath, marks);
	}

	/// <summary>
	/// Opens once, draws every label on its page, skips pages out of range and saves once, retrying
	/// like ReplaceWithOriginal.
	/// </summary>
	private static bool DrawStamps(string pdfPath, IReadOnlyList<PlacedWrite> stamps) {
		for (int i = 0; i < 8; i++) {
			try {
				using var doc = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Modify);
				foreach (var item in stamps) {
					if (item.Page < 1 || item.Page > doc.PageCount) continue;
					DrawStamp(doc.Pages[item.Page - 1], item.Bounds, item.Text, item.Argb);
				}
				doc.Save(pdfPath);
				return true;
			} catch (IOException) when (i < 7) { Thread.Sleep(150); } catch { return false; }
		}
		return false;
	}

	// Remove stroke by painting a white rect over its exact bounds (saved PDFs have no
	// selectable strokes; this is an erase, not a hit-test hole - there are no holes).
	private static bool CoverStamp(string pdfPath, int page, PdfRect place) {
		// Converts the bottom-up box to XGraphics' top-down Y: page 842, Y 810, height 12 give 20;
		// the box is widened 1 point on each side.
		for (int i = 0; i < 8; i++) {
			try {
				using var doc = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Modify);
				if (page < 1 || page > doc.PageCount) return false;
				PdfPage pdfPage = doc.Pages[page - 1];
				using var gfx = XGraphics.FromPdfPage(pdfPage);
				double y = pdfPage.Height.Point - place.Y - place.Height;
				gfx.DrawRectangle(XBrushes.White, place.X - 1, y, place.Width + 2, place.Height);
				doc.Save(pdfPath);
				return true;
			} catch (IOException) when (i < 7) { Thread.Sleep(150); } catch { return false; }
		}
		return false;
	}

	// Draws one ref label on a PDF page (top-left, PDF points).
	private static void DrawStamp(
			PdfPage page, PdfRect place, string text, int argb = 0) {
		// The white box under the text hides whatever lay there, including an earlier label in the
		// same box.
		using var gfx = XGraphics.FromPdfPage(page);
		var font = new XFont("Arial", 8, XFontStyle.Regular);
		double yTop = page.Height.Point - place.Y - place.Height;
		gfx.DrawRectangle(XBrushes.White, place.X - 1, yTop, place.Width + 2, place.Height);
		// ARGB 0 or any value with zero RGB gives black; an alpha of 0 counts as 255, so
		// "00FF0000" draws opaque red.
		XBrush brush = argb == 0 || (argb & 0x00FFFFFF) == 0
			? XBrushes.Black
			: new XSolidBrush(XColor.FromArgb(
				((argb >> 24) & 0xFF) == 0 ? 255 : (argb >> 24) & 0xFF,
				(argb >> 16) & 0xFF,
				(argb >> 8) & 0xFF,
				argb & 0xFF));
		// The baseline sits 2 points above the box bottom: page 842, Y 810 puts it at 30 from the
		// top, inside the 20–32 box.
		gfx.DrawString(text, font, brush, place.X, page.Height.Point - place.Y - 2);
	}
}
