/*
 * Wraps the localisation call and supplies German text for the mod's English strings. Callers hand
 * English text and optional format arguments to T, which passes both straight to L10n.T. Register
 * gives L10n a German table under the "de" code, keyed by that same English text.
 */
using System.Collections.Generic;
using WelteNia.Localization;

namespace Based.UI;

internal static class Text
{
    /// <summary>
    /// The value is the English text itself, and Register's table uses that exact text as its key.
    /// A call site and its entry below must therefore match word for word, punctuation and
    /// placeholders included. The params array lets a caller pass no arguments, or the values for
    /// {0} and {1}.
    /// </summary>
    internal static string T(string value, params object[] arguments)
    {
        return L10n.T(value, arguments);
    }

    /// <summary>
    /// Builds the German table and hands it to L10n in one call.
    /// </summary>
    internal static void Register()
    {
        // These are index initializers, which call the dictionary's setter. A key that appears
        // twice does not throw; the later value silently replaces the earlier one. Each German
        // value keeps the same numbered placeholders as its key, so an argument lands in the slot
        // with the same index even where the word order changes. For example, "{0}, {1} nights
        // left" with {1} = 3 gives "{0}, noch 3 Nächte". Singular and plural wordings are separate
        // entries, such as "One night left" and "{0} nights left". Which one appears depends on
        // the English key the caller passes.
        L10n.Register("de", new Dictionary<string, string>
        {
            ["Expansion: Sweatshop"] = "Ausbau: Sweatshop",
            ["Oh yes, very good! Bigger room, yes? Here is the plan."] = "Oh ja, sehr gut! Größeres Zimmer, ja? Hier ist der Plan.",
            ["I want to expand the room."] = "Ich will das Zimmer ausbauen.",
            ["How is the construction going?"] = "Wie läuft der Ausbau?",
            ["Buy the Sweatshop first."] = "Kauf zuerst den Sweatshop.",
            ["Waiting for the host's construction plan."] = "Warte auf den Bauplan des Hosts.",
            ["Move {0} off the red walls."] = "Räum {0} von den roten Wänden weg.",
            ["On hold: move {0} off the red walls."] = "Baustopp: Räum {0} von den roten Wänden weg.",
            ["Keep the red walls clear."] = "Halte die roten Wände frei.",
            ["Construction on hold"] = "Baustopp",
            ["You can keep using the room."] = "Du kannst das Zimmer weiter nutzen.",
            ["Saving is off: the expansion could not be applied."] = "Speichern ist aus: Der Ausbau konnte nicht angewendet werden.",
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
            ["Deliveries park in the yard behind the restaurant."] = "Lieferungen parken im Hof hinter dem Restaurant.",
            ["Employees can unload the van from there."] = "Mitarbeiter können den Lieferwagen dort ausladen.",
            ["The crew builds it the night you sleep."] = "Der Trupp baut sie in der Nacht, in der du schläfst.",
            ["One night of work"] = "Eine Nacht Bauzeit",
            ["Sweatshop"] = "Sweatshop",
            ["I lost my building plans."] = "Ich habe meine Baupläne verloren.",
            ["Copies are {0}, cash. Come back when you have it."] = "Eine Kopie kostet {0}, bar. Komm wieder, wenn du es hast.",
            ["Make some room in your pockets first."] = "Mach erst mal Platz in deinen Taschen.",
            ["Lost your plans? I keep a copy of every deed. {0} a set, cash."] = "Pläne verloren? Ich habe von jeder Urkunde eine Kopie. {0} pro Satz, bar.",
            ["Never mind."] = "Schon gut.",
            ["Here you go. Keep them somewhere safe this time."] = "Bitte schön. Pass diesmal besser darauf auf."
        });
    }
}
