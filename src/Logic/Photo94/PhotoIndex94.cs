/*
 * Keeps a list of sheet records as JSON and renders it as an HTML page. Merge adds one record,
 * replacing any earlier record whose sheet name matches regardless of case, and sorts the result.
 * ReadJson and WriteJson move the list through MiniJson under a single "photos" array. WriteHtml
 * renders records in the order given, so a merged list appears sorted by sheet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace ZaltaVel.Logic.Photo94
{
    // One sheet as the index lists it.
    public sealed class PhotoRecord94
    {
        public string Sheet = "";
        public string Design = "";
        public string Kind = "";
        public string Source = "";
        public int Pieces;
        public string Collapse = "";
        public string Taken = "";
        public float Ground;
    }

    // photos.json and index.html beside the sheets: every sheet taken so far, the newest
    // record of a sheet replacing an older one.
    public static class PhotoIndex94
    {
        public static string Taken(DateTime utc)
        {
            // The value is formatted as given, on a 24-hour clock with the invariant culture; no
            // conversion happens here, so the suffix holds only for a UTC value.
            return utc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC";
        }

        public static List<PhotoRecord94> Merge(List<PhotoRecord94> all, PhotoRecord94 record)
        {
            // Builds a new list, dropping null entries and any whose Sheet equals the new
            // record's, ignoring case; the list passed in is not changed.
            List<PhotoRecord94> o = (all ?? new List<PhotoRecord94>()).Where(r => r != null && !string.Equals(r.Sheet, record.Sheet, StringComparison.OrdinalIgnoreCase)).ToList();
            o.Add(record);
            // Sorts ignoring case, so sheets "b" and "A" come out as "A", "b".
            return o.OrderBy(r => r.Sheet, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static List<PhotoRecord94> ReadJson(string text)
        {
            List<PhotoRecord94> o = new List<PhotoRecord94>();
            IDictionary<string, object> root;
            // Malformed or non-object text gives an empty list rather than an exception; null text
            // becomes "", which Parse turns into null.
            try { root = MiniJson.Parse(text ?? "") as IDictionary<string, object>; }
            catch (Exception) { return o; }
            object photos;
            if (root == null || !root.TryGetValue("photos", out photos) || !(photos is List<object>)) return o;
            // OfType skips entries that are not objects.
            foreach (IDictionary<string, object> p in ((List<object>)photos).OfType<IDictionary<string, object>>())
            {
                PhotoRecord94 r = new PhotoRecord94
                {
                    Sheet = MiniJson.Str(p, "sheet", ""), Design = MiniJson.Str(p, "design", ""), Kind = MiniJson.Str(p, "kind", ""),
                    Source = MiniJson.Str(p, "source", ""), Pieces = (int)MiniJson.Num(p, "pieces", 0), Collapse = MiniJson.Str(p, "collapse", ""),
                    Taken = MiniJson.Str(p, "taken", ""), Ground = (float)MiniJson.Num(p, "ground", 0)
                };
                // Entries without a sheet name are dropped.
                if (r.Sheet.Length > 0) o.Add(r);
            }
            return o;
        }

        public static string WriteJson(List<PhotoRecord94> all)
        {
            Dictionary<string, object> root = new Dictionary<string, object>();
            root["photos"] = (all ?? new List<PhotoRecord94>()).Select(r =>
            {
                Dictionary<string, object> o = new Dictionary<string, object>();
                o["sheet"] = r.Sheet; o["design"] = r.Design; o["kind"] = r.Kind; o["source"] = r.Source;
                // Pieces and Ground go in as numbers, and the file is written indented.
                o["pieces"] = r.Pieces; o["collapse"] = r.Collapse; o["taken"] = r.Taken; o["ground"] = r.Ground;
                return (object)o;
            }).ToList<object>();
            return MiniJson.Serialize(root, true);
        }

        // A page showing every sheet with what the index knows of it.
        public static string WriteHtml(List<PhotoRecord94> all, string taken)
        {
            StringBuilder s = new StringBuilder();
            s.Append("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>Photos</title></head><body>\n");
            s.Append("<h1>Photos</h1>\n<p>Updated ").Append(WebUtility.HtmlEncode(taken ?? "")).Append("</p>\n");
            foreach (PhotoRecord94 r in all ?? new List<PhotoRecord94>())
            {
                // The same file name serves as both the link target and the image source.
                string file = PhotoNames94.SheetFile(r.Sheet);
                s.Append("<div><h2>").Append(WebUtility.HtmlEncode(r.Design)).Append("</h2>\n");
                // Every text is HTML-encoded; ground uses "0.##", so 1.256 shows as "1.26" and 2
                // as "2".
                s.Append("<p>").Append(WebUtility.HtmlEncode(r.Kind + ", " + r.Source + ", " + r.Pieces.ToString(CultureInfo.InvariantCulture) + " pieces, "
                    + r.Collapse + ", ground " + r.Ground.ToString("0.##", CultureInfo.InvariantCulture) + " m, " + r.Taken)).Append("</p>\n");
                s.Append("<a href=\"").Append(WebUtility.HtmlEncode(file)).Append("\"><img src=\"").Append(WebUtility.HtmlEncode(file)).Append("\" width=\"976\"></a></div>\n");
            }
            s.Append("</body></html>\n");
            return s.ToString();
        }
    }
}
