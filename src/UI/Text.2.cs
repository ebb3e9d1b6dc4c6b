/*
 * Routes every player-facing string of the mod through the localization library and registers the
 * German table for it. Code passes the English text as the lookup key, along with any format
 * arguments. T does the lookup and formatting, while Items builds a translated, quoted list of
 * names. Register must run before German lookups can find these entries.
 */
using System.Collections.Generic;
using System.Linq;
using WelteNia.Localization;

namespace Based.UI;

// The German translations of the texts the mod shows. Texts are written in
// English and looked up in this table.
internal static class Text
{
    /// <summary>
    /// The delimiter expected between names in the single string passed to Items.
    /// </summary>
    internal const string ItemSeparator = "|";

    /// <summary>
    /// Thin wrapper over L10n.T, so callers in the mod can write Text.T. The English text is the
    /// key, and arguments fill its {0}, {1} placeholders.
    /// </summary>
    internal static string T(string value, params object[] arguments)
    {
        return L10n.T(value, arguments);
    }

    /// <summary>
    /// Turns a separator-joined string of names into a readable list. Empty pieces, such as those
    /// from "A||B" or a trailing separator, are dropped. Names are quoted but neither trimmed nor
    /// translated.
    /// </summary>
    internal static string Items(string names)
    {
        string[] parts = names.Split(new[] { ItemSeparator },
            System.StringSplitOptions.RemoveEmptyEntries)
            .Select(n => "\"" + n + "\"").ToArray();
        // Zero names give an empty string, and one name gives just that quoted name. For more, all
        // but the last are comma-joined and the "{0} and {1}" pattern adds the last:
        // "Shelf|Rack|Bed" becomes "Shelf", "Rack" and "Bed", or in German with "und".
        return parts.Length switch
        {
            0 => "",
            1 => parts[0],
            _ => T("{0} and {1}", string.Join(", ", parts.Take(parts.Length - 1)), parts[parts.Length - 1])
        };
    }

    /// <summary>
    /// Each key must match the English text passed to T character for character, including
    /// punctuation and placeholders. A key that differs in any detail is never found.
    /// </summary>
    internal static void Register()
    {
        // Entries are set through the indexer, so a repeated key silently replaces the earlier
        // value instead of throwing. Every translation must keep the placeholders of its key, such
        // as {0}, {1} or {2}, because the same arguments are formatted into it.
        L10n.Register("de", new Dictionary<string, string>
        {
            // Shop ladder
            ["Expansion: Sweatshop"] = "Ausbau: Sweatshop",
            ["Oh yes, very good! Bigger room, yes? Here is the plan."] =
                "Oh ja, sehr gut! Größeres Zimmer, ja? Hier ist der Plan.",
            ["I want to expand the room."] = "Ich will das Zimmer ausbauen.",
            ["How is the construction going?"] = "Wie läuft der Ausbau?",
            ["Buy the Sweatshop first."] = "Kauf zuerst den Sweatshop.",
            ["Waiting for the host's construction plan."] = "Warte auf den Bauplan des Hosts.",
            ["{0} and {1}"] = "{0} und {1}",
            ["Move {0} off the red walls."] = "Räum {0} von den roten Wänden weg.",
            ["On hold: move {0} off the red walls."] = "Baustopp: Räum {0} von den roten Wänden weg.",
            ["Keep the red walls clear."] = "Halte die roten Wände frei.",
            ["Construction on hold"] = "Baustopp",
            ["You can keep using the room."] = "Du kannst das Zimmer weiter nutzen.",
            ["Saving is off: the expansion could not be applied."] =
                "Speichern ist aus: Der Ausbau konnte nicht angewendet werden.",
            ["Construction paused, saving is off"] = "Bau angehalten, Speichern ist aus",
            ["Expansion paused"] = "Ausbau angehalten",
            ["The crew finishes one stage each night you sleep."] =
                "Jede Nacht, die du schläfst, schafft der Trupp einen Abschnitt.",
            ["Order the construction from Mrs. Ming"] = "Beauftrage den Bau bei Mrs. Ming",
            ["{0}, one night left"] = "{0}, noch eine Nacht",
            ["{0}, {1} nights left"] = "{0}, noch {1} Nächte",
            ["Expansion rights"] = "Ausbaurechte",
            ["Construction"] = "Bau",
            ["Order construction"] = "Bau beauftragen",
            ["Cash only"] = "Nur Barzahlung",
            ["One night left"] = "Noch eine Nacht",
            ["{0} nights left"] = "Noch {0} Nächte",
            ["{0} nights of work"] = "{0} Nächte Bauzeit",
            ["Rain soaked the site. One more night."] =
                "Der Regen hat die Baustelle aufgeweicht. Noch eine Nacht.",
            ["Rain cost this build one night."] = "Der Regen hat den Bau eine Nacht gekostet.",
            ["Breakthrough"] = "Durchbruch",
            ["Frame"] = "Rohbau",
            ["Roof and interior"] = "Dach und Innenausbau",
            ["Ready to move in"] = "Bezugsfertig",
            ["Construction confirmed"] = "Bauauftrag bestätigt",
            ["Expansion"] = "Ausbau",
            ["Buy rights"] = "Rechte kaufen",
            ["Project folder"] = "Projektmappe",
            ["{0} - Project folder"] = "{0} - Projektmappe",
            ["Take the project folder"] = "Projektmappe mitnehmen",
            ["No room for the project folder."] = "Kein Platz für die Projektmappe.",
            ["Left click to read, or hang it on a wall."] = "Linksklick zum Lesen, oder häng sie an die Wand.",
            ["Read plan"] = "Plan lesen",
            ["Construction paused because the expansion could not be applied."] =
                "Bau angehalten, weil der Ausbau nicht angewendet werden konnte.",
            ["We're opening the wall today. Stay behind the barrier."] =
                "Heute brechen wir die Wand auf. Bleib hinter der Absperrung.",
            ["Floor's in. Walls go up today."] = "Der Boden liegt. Heute kommen die Wände.",
            ["Roof and finishing today. You can move in tomorrow."] =
                "Heute Dach und Innenausbau. Morgen kannst du einziehen.",
            ["Talk to Mrs. Ming about the expansion."] = "Sprich mit Mrs. Ming über den Ausbau.",
            ["Just the last few fittings. Mind the tools."] =
                "Nur noch die letzten Handgriffe. Pass auf das Werkzeug auf.",
            ["Keep the site clear, please."] = "Halt die Baustelle bitte frei.",
            ["We're cutting the door today."] = "Heute schneiden wir die Tür aus.",
            ["We're opening the loft to the hall today."] = "Heute öffnen wir den Dachboden zur Halle.",
            ["We're opening the east room today."] = "Heute öffnen wir den Ostraum.",
            ["We're finishing the south room today."] = "Heute machen wir den Südraum fertig.",
            ["Talk to Ray about the expansion."] = "Sprich mit Ray über den Ausbau.",
            ["These pines have to go before the roof goes up."] =
                "Die Kiefern müssen weg, bevor das Dach draufkommt.",
            ["The payment journal is unavailable."] = "Das Zahlungsjournal ist nicht verfügbar.",
            ["A payment could not be confirmed."] = "Eine Zahlung konnte nicht bestätigt werden.",
            ["An unconfirmed payment is being retried."] = "Eine unbestätigte Zahlung wird erneut versucht.",
            ["Payments are not ready yet."] = "Zahlungen sind noch nicht bereit.",
            ["The payment connection is not ready."] = "Die Zahlungsverbindung ist nicht bereit.",
            ["The paying player is not available."] = "Der zahlende Spieler ist nicht verfügbar.",
            ["This purchase already has an open payment."] = "Für diesen Kauf läuft bereits eine Zahlung.",
            ["The purchase could not be started."] = "Der Kauf konnte nicht gestartet werden.",
            ["Checking the payment with the host."] = "Zahlung wird beim Host geprüft.",
            ["Cash deducted, waiting for the host."] = "Geld abgebucht, Host-Bestätigung ausstehend.",
            ["Payment confirmed."] = "Zahlung bestätigt.",
            ["Payment refunded."] = "Zahlung zurückerstattet.",
            ["Not enough cash."] = "Nicht genug Bargeld.",
            ["Purchase cancelled."] = "Kauf abgebrochen.",
            ["This payment belongs to a different save."] = "Diese Zahlung gehört zu einem anderen Spielstand.",
            ["Finish the previous upgrade first."] = "Schließe zuerst den vorherigen Ausbau ab.",
            ["The rights are already owned."] = "Die Rechte sind bereits vergeben.",
            ["Construction cannot be ordered right now."] = "Der Bau kann gerade nicht beauftragt werden.",
            ["Construction is already running here."] = "Hier läuft bereits ein Bau.",
            ["Another payment for this is still open."] = "Dafür läuft noch eine andere Zahlung.",
            ["This upgrade is not available."] = "Dieser Ausbau ist nicht verfügbar.",
            ["The host declined this purchase."] = "Der Host hat diesen Kauf abgelehnt.",
            ["Loading dock: Sweatshop"] = "Laderampe: Sweatshop",
            ["Ready for deliveries"] = "Bereit für Lieferungen",
            ["Deliveries park in the yard behind the restaurant."] =
                "Lieferungen parken im Hof hinter dem Restaurant.",
            ["Employees can unload the van from there."] = "Mitarbeiter können den Lieferwagen dort ausladen.",
            ["The crew builds it the night you sleep."] = "Der Trupp baut sie in der Nacht, in der du schläfst.",
            ["One night of work"] = "Eine Nacht Bauzeit",
            ["Sweatshop"] = "Sweatshop",
            ["I lost my building plans."] = "Ich habe meine Baupläne verloren.",
            ["Copies are {0}, cash. Come back when you have it."] =
                "Eine Kopie kostet {0}, bar. Komm wieder, wenn du es hast.",
            ["Make some room in your pockets first."] = "Mach erst mal Platz in deinen Taschen.",
            ["Lost your plans? I keep a copy of every deed. {0} a set, cash."] =
                "Pläne verloren? Ich habe von jeder Urkunde eine Kopie. {0} pro Satz, bar.",
            ["Never mind."] = "Schon gut.",
            ["Give a tip"] = "Trinkgeld geben",
            ["What did you have in mind?"] = "Woran hast du gedacht?",
            ["Come back when you have some cash."] = "Komm wieder, wenn du etwas Bargeld hast.",
            ["${0} in cash"] = "${0} bar",
            ["Some product"] = "Etwas Ware",
            ["What have you got?"] = "Was hast du dabei?",
            ["{0}x {1} (worth ${2})"] = "{0}x {1} (Wert ${2})",
            ["Thanks. We'll tidy up a bit."] = "Danke. Wir räumen ein bisschen auf.",
            ["Thanks. We'll leave the place clean."] = "Danke. Wir hinterlassen alles sauber.",
            ["Here you go. Keep them somewhere safe this time."] =
                "Bitte schön. Pass diesmal besser darauf auf.",
            // Storage unit ladder
            ["I want to expand one of my properties."] = "Ich will eine meiner Immobilien ausbauen.",
            ["Which one?"] = "Welche denn?",
            ["Building permit"] = "Baugenehmigung",
            ["Buy permit"] = "Genehmigung kaufen",
            ["Pick a build."] = "Wähl einen Ausbau.",
            ["All builds"] = "Alle Ausbauten",
            ["Locked until {0} is finished."] = "Gesperrt, bis {0} fertig ist.",
            ["Needs {0} first."] = "Braucht zuerst {0}.",
            ["One night"] = "Eine Nacht",
            ["{0} nights"] = "{0} Nächte",
            ["+{0} staff"] = "+{0} Mitarbeiter",
            ["Finished"] = "Fertig",
            ["Under construction"] = "Im Bau",
            ["Expansion: Storage Unit"] = "Ausbau: Storage Unit",
            ["Sure. The whole upper floor is empty, nobody rents it."] =
                "Klar. Das ganze Obergeschoss steht leer, das mietet keiner.",
            ["Buy the Storage Unit first."] = "Kauf zuerst die Storage Unit.",
            ["Steel stairs"] = "Stahltreppe",
            ["Door and partitions"] = "Tür und Trennwände",
            ["Opening to the walkway"] = "Durchbruch zum Laufgang",
            ["Opening to the south"] = "Durchbruch nach Süden",
            ["Loft: Storage Unit"] = "Obergeschoss: Storage Unit",
            ["East units: Storage Unit"] = "Ostabteile: Storage Unit",
            ["South units: Storage Unit"] = "Südabteile: Storage Unit",
            ["Second loading bay: Storage Unit"] = "Zweite Laderampe: Storage Unit",
            ["Two more employees can work here."] = "Hier können zwei Mitarbeiter mehr arbeiten.",
            ["One more employee can work here."] = "Hier kann ein Mitarbeiter mehr arbeiten.",
            ["An outside steel stair leads up."] = "Eine Stahltreppe führt außen hinauf.",
            ["A second delivery spot in the hall."] = "Ein zweiter Lieferplatz in der Halle.",
            ["Loft above the unit"] = "Obergeschoss über dem Abteil",
            ["East units"] = "Ostabteile",
            ["South units"] = "Südabteile",
            ["Second loading bay"] = "Zweite Laderampe",
            ["Order the loft from Ray"] = "Beauftrage das Obergeschoss bei Ray",
            ["Order the east units from Ray"] = "Beauftrage die Ostabteile bei Ray",
            ["Order the south units from Ray"] = "Beauftrage die Südabteile bei Ray",
            ["Loft"] = "Obergeschoss",
            // Bungalow ladder
            ["Sure thing. Here's what the lot allows."] = "Klar doch. Das gibt das Grundstück her.",
            ["Expansion: Bungalow"] = "Ausbau: Bungalow",
            ["Buy the Bungalow first."] = "Kauf zuerst den Bungalow.",
            ["Floor"] = "Boden",
            ["Walls"] = "Wände",
            ["Foundation"] = "Fundament",
            ["Frames"] = "Rahmen",
            ["Stilts"] = "Stelzen",
            ["Second storey: Bungalow"] = "Obergeschoss: Bungalow",
            ["Second storey"] = "Obergeschoss",
            ["Order the second storey from Ray"] = "Beauftrage das Obergeschoss bei Ray",
            ["Three more employees can work here."] = "Hier können drei weitere Mitarbeiter arbeiten.",
            ["Sunroom: Bungalow"] = "Wintergarten: Bungalow",
            ["Sunroom"] = "Wintergarten",
            ["Order the sunroom from Ray"] = "Beauftrage den Wintergarten bei Ray",
            ["Double carport: Bungalow"] = "Doppelcarport: Bungalow",
            ["Double carport"] = "Doppelcarport",
            ["A second delivery spot under the roof."] = "Ein zweiter Lieferplatz unter Dach.",
            ["Slope deck: Bungalow"] = "Hangterrasse: Bungalow",
            ["Slope deck"] = "Hangterrasse",
            ["Order the slope deck from Ray"] = "Beauftrage die Hangterrasse bei Ray",
            ["Order the double carport from Ray"] = "Beauftrage den Doppelcarport bei Ray",
            ["A deck over the slope behind the house."] = "Eine Terrasse über dem Hang hinter dem Haus.",
            ["Frames are up. The glass goes in tonight."] = "Die Rahmen stehen. Heute Nacht kommt das Glas rein.",
            ["The slab is set. The frames go up tonight."] = "Die Platte liegt. Heute Nacht kommen die Rahmen.",
            ["Three pines in the way of the sunroom. Not for long."] =
                "Drei Kiefern stehen dem Wintergarten im Weg. Nicht mehr lange.",
            ["Stilts are in. The boards go on tonight."] = "Die Stelzen stehen. Heute Nacht kommen die Bohlen drauf.",
            ["Slab first, then the frames, then the glass."] = "Erst die Platte, dann die Rahmen, dann das Glas.",
            ["Stilts today, boards tomorrow."] = "Heute die Stelzen, morgen die Bohlen.",
            ["The pines go today. The posts stand tomorrow."] =
                "Heute kommen die Kiefern weg. Morgen stehen die Pfosten.",
            ["The posts stand. The roof goes on tonight."] = "Die Pfosten stehen. Heute Nacht kommt das Dach drauf.",
            ["Two bays, measured twice."] = "Zwei Stellplätze, zweimal gemessen.",
            ["These pines have to go before the posts go in."] =
                "Die Kiefern müssen weg, bevor die Pfosten reinkommen.",
            ["Rafters"] = "Dachstuhl",
            ["Posts"] = "Pfosten",
            ["The roof comes off tonight. Floor and stair go in."] =
                "Heute Nacht kommt das Dach runter. Boden und Treppe kommen rein.",
            ["Floor and stair are in. The frame goes up tonight."] =
                "Boden und Treppe sind drin. Heute Nacht stellen wir das Ständerwerk.",
            ["The frame stands. The walls close tonight."] = "Das Ständerwerk steht. Heute Nacht machen wir die Wände zu.",
            ["Walls stand. The rafters go up tonight."] = "Die Wände stehen. Heute Nacht kommt der Dachstuhl drauf.",
            ["The rafters are up. The roof goes on tonight."] = "Der Dachstuhl steht. Heute Nacht wird das Dach gedeckt.",
            ["The roof is on. Doors and lights go in tonight."] =
                "Das Dach ist drauf. Heute Nacht kommen Türen und Licht rein.",
            ["Open"] = "Öffnen",
            ["Close"] = "Schließen"
        });
    }
}
