/*
 * Maps music notation frames to and from the document's JSON form. AusLayout copies the score, the
 * rule settings, the page index and the flag for using the document's score into the dto, and
 * names an embedded music font by its content. Ressourcen hands out the font bytes under that same
 * name. Schreibe writes only values that differ from their defaults, plus either the score or just
 * the document-score flag, and Lies restores them with clamped defaults. ZuLayout rebuilds the
 * frame, falling back to the document's score when the flag is set, and Pruefe warns about empty
 * scores and groups outside the part range.
 */
using System.Text.Json;

using AlnoTo.Layout;
using AlnoTo.Layout.Kdoc;
using Wellavik.PDFTools.Layout;
using Wellavik.PDFTools.Music;

namespace Wellavik.PDFTools.DocumentFormat;

internal static partial class KdocFachrahmenarten
{
    /// <summary>Die Notation (<see cref="MusicFrame"/>): Partitur, Notenschrift und Regelmenge eines Rahmens.</summary>
    private sealed class NotenArt : KdocObjektart
    {
        public override string Name => "music";
        public override bool Erkennt(LayoutObject quelle)
            => quelle is MusicFrame;
        public override bool AusLayout(LayoutObject quelle, KdocObject dto, KdocAusLayout kontext)
        {
            MusicFrame frame = (MusicFrame)quelle;
            dto.MusicScore = frame.Score;
            dto.SuppressMusicFont = frame.SuppressMusicFont;
            dto.MusicStaffSpace = frame.Rules.StaffSpacePoints;
            dto.MusicDrawPartNames = frame.Rules.DrawPartNames;
            // The single rule fields are copied next to the whole rule set, and Schreibe writes
            // both through separate calls.
            dto.MusicGroups = frame.Rules.Groups;
            dto.MusicMeasureNumbers = frame.Rules.MeasureNumbers;
            dto.MusicMeasureNumberInterval = frame.Rules.MeasureNumberInterval;
            dto.MusicRules = frame.Rules;
            dto.MusicPageIndex = frame.PageIndex;
            dto.MusicFromDocument = frame.UseDocumentScore;
            // The font name is derived from the font bytes with the prefix "resources/" and the
            // stem "notenschrift"; Ressourcen derives it from the same bytes, so the JSON name and
            // the stored file match.
            dto.MusicFontSource = frame.MusicFont is { Length: > 0 } font
                ? KdocFormat.ContentResourceName("resources/", "notenschrift", font.Span)
                : null;
            return true;
        }
        public override IEnumerable<(string Name, ReadOnlyMemory<byte> Bytes)> Ressourcen(LayoutObject quelle)
            => quelle is MusicFrame frame && frame.MusicFont is { Length: > 0 } font
                ? [(KdocFormat.ContentResourceName("resources/", "notenschrift", font.Span), font)]
                : [];
        public override void Schreibe(Utf8JsonWriter writer, KdocObject obj)
        {
            if (obj.SuppressMusicFont)
                writer.WriteBoolean("suppressMusicFont", true);
            // staffSpace is only written when finite and non-zero; Lies reads a missing value as
            // 0.
            if (double.IsFinite(obj.MusicStaffSpace) && obj.MusicStaffSpace != 0d)
                writer.WriteNumber("staffSpace", obj.MusicStaffSpace);
            KdocMusikJson.WriteMusicRules(writer, obj.MusicDrawPartNames, obj.MusicGroups, obj.MusicMeasureNumbers, obj.MusicMeasureNumberInterval);
            KdocMusikJson.WriteMusicRuleSet(writer, obj.MusicRules);
            // Der Name der Notenschriftdatei neben dem JSON; nur bei einem eingebetteten Programm.
            KdocMusikJson.WriteNichtLeer(writer, "musicFont", obj.MusicFontSource ?? string.Empty);
            // Nur abweichend vom Vorgabewert: Sicht und Schreibung muessen dasselbe Vorgabeverhalten haben.
            if (obj.MusicPageIndex != 0)
                writer.WriteNumber("pageIndex", obj.MusicPageIndex);
            // Der Bezug auf den Noten-Bestand des Dokuments, nicht eine zweite Partitur.
            if (obj.MusicFromDocument)
            {
                // With the document's score the own score is not written at all, and the early
                // return skips it; Lies then leaves MusicScore null.
                writer.WriteBoolean("scoreFromDocument", true);
                return;
            }
            writer.WriteStartObject("score");
            KdocMusikJson.WriteScore(writer, obj.MusicScore ?? new());
            writer.WriteEndObject();
        }
        public override void Lies(KdocJson node, KdocObject obj, int tiefe)
        {
            obj.SuppressMusicFont = node.Boolean("suppressMusicFont", false);
            obj.MusicStaffSpace = node.Number("staffSpace", 0d);
            obj.MusicDrawPartNames = node.Boolean("drawPartNames", true);
            obj.MusicGroups = KdocMusikJson.ReadMusicGroups(node);
            obj.MusicMeasureNumbers = KdocPartJson.LiesAufzaehlung(node, "measureNumbers", MeasureNumberMode.None);
            // The interval is at least 1: a stored 0 or -2 is read as 1, and a missing value gives
            // 5. A negative page index is likewise raised to 0.
            obj.MusicMeasureNumberInterval = Math.Max(1, node.Integer("measureNumberInterval", 5));
            obj.MusicRules = KdocMusikJson.ReadMusicRuleSet(node);
            obj.MusicFontSource = node.String("musicFont");
            obj.MusicPageIndex = Math.Max(0, node.Integer("pageIndex", 0));
            obj.MusicFromDocument = node.Boolean("scoreFromDocument", false);
            // The score object is only read when the frame does not refer to the document's score.
            obj.MusicScore = obj.MusicFromDocument ? null : KdocMusikJson.ReadScore(node.Child("score"));
        }
        public override LayoutObject? ZuLayout(KdocObject dto, KdocZuLayout kontext)
        {
            Score? score = dto.MusicScore;
            // The document's score is only used when the dto has none; a score still held in the
            // dto wins even when the flag is set.
            if (score is null && dto.MusicFromDocument)
            {
                score = kontext.Layout.MusicScore?.Score;
                // Bezug ohne Partitur: der Rahmen bleibt leer.
                if (score is null)
                    kontext.Report.Warning(kontext.Part, kontext.Where, "Der Notenrahmen verweist auf den Noten-Bestand des Dokuments, dort steht aber keine Partitur; der Rahmen bleibt leer.");
            }
            // The font is only loaded when a name is stored; otherwise MusicFont stays null.
            ReadOnlyMemory<byte>? font = dto.MusicFontSource is { Length: > 0 } fontName
                ? kontext.LadeRessource(fontName, "Notenschrift")
                : null;
            // A missing score gives an empty Score, and the page index is clamped again because a
            // dto from AusLayout has not passed through Lies.
            return new MusicFrame(score ?? new())
            {
                SuppressMusicFont = dto.SuppressMusicFont,
                Rules = KdocFachrahmenUmwandlung.MusicRulesOf(dto),
                MusicFont = font,
                PageIndex = Math.Max(0, dto.MusicPageIndex),
                UseDocumentScore = dto.MusicFromDocument
            };
        }
        public override void Pruefe(KdocObject obj, KdocPruefKontext kontext)
        {
            KdocValidationReport report = kontext.Report;
            string part = kontext.Part;
            // Keine Stimme: der Rahmen zeichnet nichts.
            if (obj.MusicScore is null || obj.MusicScore.Parts.Count == 0)
                report.Warning(part, kontext.Path + ".score", "Dieser Notenrahmen traegt keine Stimme; er zeichnet nichts.");
            // Eine Systemgruppe ausserhalb der Stimmenreihe laesst der Zeichner still unberuecksichtigt; die Pruefung
            // macht daraus eine entdeckbare Beobachtung.
            for (int i = 0; i < obj.MusicGroups.Count; i++)
            {
                PartGroup group = obj.MusicGroups[i];
                // With no score the part count is 0, so every group gets a warning.
                int partCount = obj.MusicScore?.Parts.Count ?? 0;
                // A group is warned about when its first part is negative, lies after its last
                // part, or is not a valid part index. With 3 parts, 0..2 and 1..5 pass, while 3..3
                // and 2..1 are warned; the last part itself is not checked against the count.
                if (group.FirstPart < 0 || group.FirstPart > group.LastPart || group.FirstPart >= partCount)
                    report.Warning(part, $"{kontext.Path}.groups[{i}]",
                        $"Diese Systemgruppe ({group.FirstPart}..{group.LastPart}) passt nicht " +
                        $"zu den {partCount} Stimmen dieses Notenrahmens; sie wird uebergangen.");
            }
        }
    }
}
