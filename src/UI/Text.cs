/*
 * Provides the add-on's German text and a helper that turns a packed list of item names into a
 * readable phrase. T hands an English source string and its format arguments to the WelteNia
 * localization library. Register gives that library a "de" table whose keys are those same English
 * strings. Items splits a "|"-packed string, quotes each name and joins them through T, so its
 * connective comes from the same table. German wording, including the "und" in name lists, can
 * come from these entries only once Register has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelteNia.Localization;
using UnityEngine;

namespace Based.UI
{
    /// <summary>
    /// Every member is static and the class keeps no state apart from the ItemSeparator constant.
    /// Any code that packs names for Items must use that same separator.
    /// </summary>
    internal static class Text
    {
        /// <summary>
        /// All translated text goes through this one entry point. The value must match a dictionary
        /// key exactly, including case, punctuation and {n} placeholders, to pick up the German
        /// entry. Format arguments follow in the params array, and a call without arguments passes
        /// an empty array.
        /// </summary>
        internal static string T(string value, params object[] arguments)
        {
            // Because arguments is already an object[], C# passes it to the library's params
            // parameter as the argument array itself, not as one nested object. So {0}, {1} and so
            // on still map to the caller's individual arguments.
            return WelteNia.Localization.L10n.T(value, arguments);
        }

        // Item names joined into a list.
        internal const string ItemSeparator = "|";

        /// <summary>
        /// Builds a phrase from "|"-separated names: every name but the last is joined with ", ",
        /// and the last is attached through the "{0} and {1}" entry, with no comma before the
        /// connective. For "a|b|c", {0} becomes "a", "b" (each name in double quotes) and {1}
        /// becomes "c" in quotes. The German entry turns this into "a", "b" und "c". For "a|b" the
        /// result is "a" und "b". The names argument must not be null, because Split on null throws
        /// a NullReferenceException.
        /// </summary>
        internal static string Items(string names)
        {
            // RemoveEmptyEntries drops the empty pieces left by leading, trailing or doubled
            // separators, so "|a||b|" yields just a and b. A piece made only of spaces is not
            // empty, so it survives and is quoted like any other name. A name that itself contains
            // "|" is cut into two names here. Quotes are added after splitting, so the separator
            // never ends up inside the quoted text.
            string[] items = names.Split(new[] { ItemSeparator }, StringSplitOptions.RemoveEmptyEntries)
                .Select(n => "\"" + n + "\"").ToArray();

            // With zero or one name there is nothing to connect, so this path skips T and the
            // "and" lookup entirely. A single name comes back quoted but otherwise untouched. An
            // input of "a" gives "a" in quotes, and "||" gives an empty string.
            if (items.Length <= 1)
            {
                // Input that is empty, or made only of separators, returns an empty string rather
                // than a pair of bare quotes.
                return items.Length == 0 ? "" : items[0];
            }

            // The last item gets "and"; before it the list runs on ", ".
            return T("{0} and {1}",
                string.Join(", ", items.Take(items.Length - 1)),
                items[items.Length - 1]);
        }

        /// <summary>
        /// Registers the German table under the language code "de" in a single call. Text becomes
        /// German only after this has run, and each later lookup uses these entries by exact key.
        /// Adding a new player-facing string means adding its English text here as a key with the
        /// same spelling used at the T call site.
        /// </summary>
        internal static void Register()
        {
            // The keys are the exact English strings callers pass to T, and each German value
            // keeps the same {n} indices so arguments land in the right place. The placeholder may
            // move within the sentence: "{0} nights left" becomes "Noch {0} Nächte", so argument 0
            // still fills the count. The "{0}x {1} (worth ${2})" entry keeps all three indices and
            // leaves the "$" outside the placeholder. Singular and plural forms, such as "One
            // night left" and "{0} nights left", are separate keys, so the caller's choice of
            // string decides which one appears. This initializer uses indexer assignment, so a
            // repeated key silently keeps its last value instead of throwing as Add would.
            // Different keys may share one German value, as "Loft" and "Second storey" both do
            // with "Obergeschoss". Blank lines only group entries and do not affect lookup.
            L10n.Register("de", new Dictionary<string, string>
            {
                ["Expansion: Sweatshop"] = "Ausbau: Sweatshop",
                ["Oh yes, very good! Bigger room, yes? Here is the plan."] = "Oh ja, sehr gut! Größeres Zimmer, ja? Hier ist der Plan.",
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

                ["Saving is off: the expansion could not be applied."] = "Speichern ist aus: Der Ausbau konnte nicht angewendet werden.",
                ["Construction paused, saving is off"] = "Bau angehalten, Speichern ist aus",
                ["Expansion paused"] = "Ausbau angehalten",
                ["The crew finishes one stage each night you sleep."] = "Jede Nacht, die du schläfst, schafft der Trupp einen Abschnitt.",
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
                ["Rain soaked the site. One more night."] = "Der Regen hat die Baustelle aufgeweicht. Noch eine Nacht.",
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
                ["Construction paused because the expansion could not be applied."] = "Bau angehalten, weil der Ausbau nicht angewendet werden konnte.",
                ["We're opening the wall today. Stay behind the barrier."] = "Heute brechen wir die Wand auf. Bleib hinter der Absperrung.",
                ["Floor's in. Walls go up today."] = "Der Boden liegt. Heute kommen die Wände.",
                ["Roof and finishing today. You can move in tomorrow."] = "Heute Dach und Innenausbau. Morgen kannst du einziehen.",
                ["Talk to Mrs. Ming about the expansion."] = "Sprich mit Mrs. Ming über den Ausbau.",
                ["Just the last few fittings. Mind the tools."] = "Nur noch die letzten Handgriffe. Pass auf das Werkzeug auf.",
                ["Keep the site clear, please."] = "Halt die Baustelle bitte frei.",
                ["We're cutting the door today."] = "Heute schneiden wir die Tür aus.",
                ["We're opening the loft to the hall today."] = "Heute öffnen wir den Dachboden zur Halle.",
                ["We're opening the east room today."] = "Heute öffnen wir den Ostraum.",
                ["We're finishing the south room today."] = "Heute machen wir den Südraum fertig.",
                ["Talk to Ray about the expansion."] = "Sprich mit Ray über den Ausbau.",
                ["These pines have to go before the roof goes up."] = "Die Kiefern müssen weg, bevor das Dach draufkommt.",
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
                ["{0} stands without its loading dock: {1} uses that dock slot."] =
                    "{0} steht ohne seine Laderampe: {1} belegt diesen Rampenplatz.",
                ["{0} stands without one of its parts."] = "{0} steht ohne eines seiner Teile.",
                ["another mod"] = "eine andere Mod",
                ["Undo build"] = "Bau zurücknehmen",
                ["Only the host can undo a build."] = "Nur der Host kann einen Bau zurücknehmen.",
                ["This build stands complete."] = "Dieser Bau steht vollständig.",
                ["This build cannot be undone now."] = "Dieser Bau lässt sich gerade nicht zurücknehmen.",
                ["Build undone."] = "Bau zurückgenommen.",
                ["Build undone, {0} refunded in cash."] = "Bau zurückgenommen, {0} bar erstattet.",
                ["Build undone, {0} refunded to the bank account."] = "Bau zurückgenommen, {0} aufs Konto erstattet.",
                ["Build undone, the refund of {0} failed."] = "Bau zurückgenommen, die Erstattung von {0} ist fehlgeschlagen.",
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
                ["Deliveries park in the yard behind the restaurant."] = "Lieferungen parken im Hof hinter dem Restaurant.",
                ["Employees can unload the van from there."] = "Mitarbeiter können den Lieferwagen dort ausladen.",
                ["The crew builds it the night you sleep."] = "Der Trupp baut sie in der Nacht, in der du schläfst.",
                ["One night of work"] = "Eine Nacht Bauzeit",
                ["Sweatshop"] = "Sweatshop",
                ["I lost my building plans."] = "Ich habe meine Baupläne verloren.",
                ["Copies are {0}, cash. Come back when you have it."] = "Eine Kopie kostet {0}, bar. Komm wieder, wenn du es hast.",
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
                ["Here you go. Keep them somewhere safe this time."] = "Bitte schön. Pass diesmal besser darauf auf.",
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
                ["Sure. The whole upper floor is empty, nobody rents it."] = "Klar. Das ganze Obergeschoss steht leer, das mietet keiner.",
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
                ["Three pines in the way of the sunroom. Not for long."] = "Drei Kiefern stehen dem Wintergarten im Weg. Nicht mehr lange.",
                ["Stilts are in. The boards go on tonight."] = "Die Stelzen stehen. Heute Nacht kommen die Bohlen drauf.",
                ["Slab first, then the frames, then the glass."] = "Erst die Platte, dann die Rahmen, dann das Glas.",
                ["Stilts today, boards tomorrow."] = "Heute die Stelzen, morgen die Bohlen.",
                ["The pines go today. The posts stand tomorrow."] = "Heute kommen die Kiefern weg. Morgen stehen die Pfosten.",
                ["The posts stand. The roof goes on tonight."] = "Die Pfosten stehen. Heute Nacht kommt das Dach drauf.",
                ["Two bays, measured twice."] = "Zwei Stellplätze, zweimal gemessen.",
                ["These pines have to go before the posts go in."] = "Die Kiefern müssen weg, bevor die Pfosten reinkommen.",
                ["Rafters"] = "Dachstuhl",
                ["Posts"] = "Pfosten",
                ["The roof comes off tonight. Floor and stair go in."] = "Heute Nacht kommt das Dach runter. Boden und Treppe kommen rein.",
                ["Floor and stair are in. The frame goes up tonight."] = "Boden und Treppe sind drin. Heute Nacht stellen wir das Ständerwerk.",
                ["The frame stands. The walls close tonight."] = "Das Ständerwerk steht. Heute Nacht machen wir die Wände zu.",
                ["Walls stand. The rafters go up tonight."] = "Die Wände stehen. Heute Nacht kommt der Dachstuhl drauf.",
                ["The rafters are up. The roof goes on tonight."] = "Der Dachstuhl steht. Heute Nacht wird das Dach gedeckt.",
                ["The roof is on. Doors and lights go in tonight."] = "Das Dach ist drauf. Heute Nacht kommen Türen und Licht rein.",

                ["Open"] = "Öffnen",
                ["Close"] = "Schließen",

                ["Motel Room"] = "Motelzimmer",
                ["Annex"] = "Anbau",
                ["Expansion: Motel Room"] = "Ausbau: Motelzimmer",
                ["Buy the Motel Room first."] = "Kauf zuerst das Motelzimmer.",
                ["Order the annex from Donna"] = "Beauftrage den Anbau bei Donna",
                ["The lawn behind your room is mine. Build on it, but keep it quiet at night. Here's the plan."] = "Der Rasen hinter deinem Zimmer gehört mir. Bau drauf, aber nachts bitte leise. Hier ist der Plan.",
                ["Clearing"] = "Rodung",
                ["Walls and roof"] = "Wände und Dach",
                ["Keep the red wall at the foot of the bed clear."] = "Halt die rote Wand am Fußende des Betts frei.",
                ["The pines come down today. The stumps go tonight."] = "Heute fallen die Kiefern. Heute Nacht kommen die Stümpfe raus.",
                ["The lawn is clear. The foundation goes in tonight."] = "Der Rasen ist frei. Heute Nacht kommt das Fundament.",
                ["The foundation is set. Walls and roof go up tonight."] = "Das Fundament steht. Heute Nacht kommen Wände und Dach.",
                ["Walls and roof stand. The door and the lights go in tonight."] = "Wände und Dach stehen. Heute Nacht kommen Tür und Licht.",
                ["These pines have to go before the annex goes up."] = "Die Kiefern müssen weg, bevor der Anbau steht.",

                ["Back room"] = "Hinterzimmer",
                ["Back room: Motel Room"] = "Hinterzimmer: Motelzimmer",
                ["Order the back room from Donna"] = "Beauftrage das Hinterzimmer bei Donna",
                ["The pines on the slope come down today. The stumps go tonight."] = "Heute fallen die Kiefern am Hang. Heute Nacht kommen die Stümpfe raus.",
                ["The slope is staked. The posts and the floor go in tonight."] = "Der Hang ist abgesteckt. Heute Nacht kommen Stützen und Boden.",
                ["The floor stands. Walls and roof go up tonight."] = "Der Boden steht. Heute Nacht kommen Wände und Dach.",
                ["Walls and roof stand. The door frame and the lights go in tonight."] = "Wände und Dach stehen. Heute Nacht kommen Türrahmen und Licht.",
                ["These pines have to go before the back room goes up."] = "Die Kiefern müssen weg, bevor das Hinterzimmer steht.",

                ["Loading dock"] = "Laderampe",
                ["Loading dock: Motel Room"] = "Laderampe: Motelzimmer",
                ["Deliveries park on the turning circle."] = "Lieferungen parken auf dem Wendekreis.",
                ["Keep the turning circle clear."] = "Halt den Wendekreis frei.",
                ["Keep the turning circle clear, or the delivery van can't back in."] = "Halt den Wendekreis frei, sonst kann der Lieferwagen nicht rückwärts ranfahren.",
                ["Move {0} off the turning circle."] = "Fahr {0} vom Wendekreis weg.",
                ["Keep the turning circle clear. The loading bay and the bollards go in tonight."] =
                    "Halt den Wendekreis frei. Heute Nacht kommen die Ladebucht und die Poller.",

                ["Cellar"] = "Keller",
                ["Cellar: Motel Room"] = "Keller: Motelzimmer",
                ["Ready to go down"] = "Bereit zum Abstieg",
                ["Digging"] = "Aushub",
                ["Walls and stairs"] = "Wände und Treppe",
                ["Keep the north wall west of the opening clear."] = "Halt die Nordwand westlich der Öffnung frei.",
                ["Have Donna's crew open the wall"] = "Lass Donnas Trupp die Wand öffnen",
                ["Nobody goes into that wall until my guys are done."] = "Keiner geht in die Wand, bis meine Jungs fertig sind.",
                ["That vent under your annex was glowing all night again. Whatever you're cooking under there runs on my power. Go look, or I send my guys and bill you for it."] =
                    "Die Lüftung unter deinem Anbau hat wieder die ganze Nacht geglüht. Was du da unten auch kochst, läuft über meinen Strom. Schau nach, oder ich schick meine Jungs und stell es dir in Rechnung.",
                ["So there is something under your annex. It's on no plan of mine and on no insurance of mine. My guys open it for $2,500. Cash. The folder's in your room."] =
                    "Unter deinem Anbau ist also wirklich was. Steht in keinem Plan von mir und in keiner Versicherung von mir. Meine Jungs machen es für $2.500 auf. Bar. Die Mappe liegt in deinem Zimmer.",
                ["We open that wall tonight. Don't ask what's behind it."] = "Heute Nacht machen wir die Wand auf. Frag nicht, was dahinter ist.",
                ["The hole is dug. Walls and stairs go in tonight."] = "Das Loch ist gegraben. Heute Nacht kommen Wände und Treppe.",
                ["Walls and stairs stand. We finish tonight."] = "Wände und Treppe stehen. Heute Nacht werden wir fertig.",
                ["Look through the vent"] = "Durch die Lüftung schauen",
                ["Room One"] = "Zimmer Eins",
                ["Something has lived under Room One since 1994. It says it owes Donna rent."] =
                    "Unter Zimmer Eins lebt seit 1994 etwas. Es sagt, es schuldet Donna Miete.",
                ["Let Mr. Vance talk"] = "Lass Mr. Vance reden",
                ["Pay Donna thirty years of rent ($1,994)"] = "Zahl Donna dreißig Jahre Miete ($1.994)",
                ["Tell Mr. Vance"] = "Sag es Mr. Vance",
                ["Pay Mr. Vance's back rent ($1,994)"] = "Zahl Mr. Vances Mietschulden ($1.994)",
                ["The guy in the walls is real? ...Of course he is. $1,994, and I never saw him. You never saw me take it either."] =
                    "Den Typen in den Wänden gibt es wirklich? ...Natürlich gibt es den. $1.994, und ich hab ihn nie gesehen. Du hast mich das Geld auch nie nehmen sehen.",
                ["Paid in full. Thirty years late, and he still owes me for the smell."] =
                    "Alles bezahlt. Dreißig Jahre zu spät, und für den Gestank schuldet er mir immer noch was.",
                ["Talk to Mr. Vance"] = "Mit Mr. Vance reden",
                ["Wall Sweat"] = "Wandschweiß",
                ["Scraped off a cellar wall. Mixes like motor oil."] = "Von einer Kellerwand gekratzt. Mischt sich wie Motoröl.",
                ["Spoon Dust"] = "Löffelstaub",
                ["Ground off the cellar walls with a spoon. Mixes like paracetamol."] = "Mit einem Löffel von den Kellerwänden geschabt. Mischt sich wie Paracetamol.",
                ["Cave Candy"] = "Kellerkonfekt",
                ["Kept in a jar under Room One. Mixes like a donut."] = "In einem Glas unter Zimmer Eins aufbewahrt. Mischt sich wie ein Donut.",
                ["Landlord! You found me. I found you first. Years ago."] = "Vermieter! Du hast mich gefunden. Ich hab dich zuerst gefunden. Vor Jahren.",
                ["Room one. Paid through ninety-four. After that the walls started paying me."] = "Zimmer eins. Bezahlt bis vierundneunzig. Danach haben die Wände angefangen, mich zu bezahlen.",
                ["Donna wants her rent. Thirty years. Nineteen hundred and ninety-four dollars. I counted. I count everything. I counted your steps up there."] =
                    "Donna will ihre Miete. Dreißig Jahre. Neunzehnhundertvierundneunzig Dollar. Ich hab gezählt. Ich zähle alles. Ich hab deine Schritte da oben gezählt.",
                ["You pay her, I work for you. I don't sleep. I haven't slept since ninety-four."] = "Du bezahlst sie, ich arbeite für dich. Ich schlafe nicht. Ich hab seit vierundneunzig nicht geschlafen.",
                ["Paid? Paid. I'm a tenant. I'll be so quiet, landlord. You'll never know where I am."] = "Bezahlt? Bezahlt. Ich bin Mieter. Ich bin ganz leise, Vermieter. Du wirst nie wissen, wo ich bin.",
                ["Got a guy. Well. I am the guy. Text me. I know you're awake."] = "Ich kenn da einen. Na ja. Ich bin der eine. Schreib mir. Ich weiß, dass du wach bist.",
                ["Who are you?"] = "Wer bist du?",
                ["What do you want?"] = "Was willst du?",
                ["And if I pay?"] = "Und wenn ich zahle?",
                ["Donna got her rent."] = "Donna hat ihre Miete.",
                ["I watch you sleep sometimes. Not every night. Most nights."] = "Manchmal seh ich dir beim Schlafen zu. Nicht jede Nacht. Die meisten Nächte.",
                ["You got anything? Anything. I'm not picky. Look around. I'm not picky."] = "Hast du was? Irgendwas. Ich bin nicht wählerisch. Schau dich um. Ich bin nicht wählerisch.",
                ["Those are my teeth. By year. Ninety-eight was a bad year."] = "Das sind meine Zähne. Nach Jahren. Achtundneunzig war ein schlechtes Jahr.",
                ["Rain comes in through the grate. I drink it before it touches the floor."] = "Der Regen kommt durchs Gitter. Ich trink ihn, bevor er den Boden berührt.",
                ["Don't sit on the mattress. Something still lives in it. It doesn't pay rent either."] = "Setz dich nicht auf die Matratze. Da wohnt noch was drin. Das zahlt auch keine Miete.",
                ["You smell like outside. Stand closer. Closer."] = "Du riechst nach draußen. Komm näher. Näher.",
                ["I dug all this with a spoon. You got a bigger spoon?"] = "Das hier hab ich alles mit einem Löffel gegraben. Hast du einen größeren Löffel?",
                ["The last guy who came down here left. He left. Most of him."] = "Der Letzte, der hier runterkam, ist gegangen. Gegangen. Das meiste von ihm.",
            });
        }
    }
}
