/*
 * Each test starts the host program in solo, host or join mode on a prepared UserData folder and
 * drives the menu with press and type commands. It checks both printed lines and the files the mod
 * writes: ma-fiche.json, langue.txt, identites-serveur.json and its .bak. Two-process tests start
 * the host on a free port, wait for its ready line, then start a client that joins that port. The
 * "wait" commands space presses apart; the client test shows that two saves in a row get a retry
 * notice instead of a save.
 */
using System;
using System.IO;
using System.Text.Json;
using Xunit;
using static BonelabRP.Identite.Tests.HostProcess;

namespace BonelabRP.Identite.Tests;

/// <summary>
/// One test a job of shared/JOBS.md, through the stand-in host program.
/// </summary>
public class JobTests {
    /// <summary>
    /// This reads the sheet from disk, so it shows what the mod saved, not what the menu displays.
    /// </summary>
    static IdentityProfile Draft(HostProcess p) => JsonSerializer.Deserialize<IdentityProfile>(p.File("ma-fiche.json"));

    [Fact]
    public void LoadKeepsTheDraftWhenThePlacementIsOutOfRange() {
        // A Scale of 5 in placement.json is rejected with a notice, yet the sheet is still loaded:
        // the menu later shows NOM = Dupont.
        using var p = new HostProcess(UserData("ma-fiche.json", HostProcess.Draft, "placement.json", "{\"Scale\":5}"), "solo");
        p.WaitFor("Placement de carte invalide.");
        p.WaitFor("Carte d’identité RP : BoneMenu > Identité RP.");
        p.Send("menu");
        p.WaitFor("Identité RP/");
        p.WaitFor("Ma fiche RP/");
        p.WaitFor("NOM = Dupont");
    }

    [Fact]
    public void FillingTheSheetFormatsTheBirthDateWhileTyping() {
        using var p = new HostProcess(UserData(), "solo");
        // Judging by the expected lines, \b acts as a backspace. Typing "12" then one backspace
        // leaves "1". A later backspace clears it, and "01021990" is shown as "01/02/1990".
        p.Send($"type {Sheet}NOM Dupont", $"type {Sheet}Naissance (8 chiffres) 12\\b");
        p.WaitFor("Naissance (8 chiffres) = 1");
        p.Send($"type {Sheet}Naissance (8 chiffres) \\b01021990");
        p.WaitFor("Naissance (8 chiffres) = 01/02/1990");
        Assert.Equal(("Dupont", "01/02/1990"), (Draft(p).LastName, Draft(p).BirthDate));
    }

    [Fact]
    public void CardLanguageRebuildsTheFaces() {
        using var p = new HostProcess(UserData("ma-fiche.json", HostProcess.Draft), "host", FreePort().ToString());
        p.Send("press " + Save, "wait 0.6", "press " + Spawn, "wait 1", "cards");
        p.WaitFor("face 2: CARTE D’IDENTITÉ");
        p.Send("press Identité RP/Langue de la carte / Card language/English (US)", "wait 1", "cards");
        // The draft stores 01/02/1990 day first. The English card prints it month first,
        // 02/01/1990, and the issue date uses the same MM/dd/yyyy order.
        Assert.Contains($"DATE OF BIRTH | 02/01/1990 |", p.WaitFor("face 1: IDENTIFICATION CARD"));
        Assert.Contains($"Issued {DateTime.Today:MM/dd/yyyy}", p.WaitFor("face 2: IDENTIFICATION CARD"));
        // The chosen card language is kept in langue.txt as a culture name, and choosing Français
        // writes it back as fr-FR.
        Assert.Equal("en-US", p.File("langue.txt"));
        p.Send("press Identité RP/Langue de la carte / Card language/Français");
        p.WaitFor("Carte en français.");
        Assert.Equal("fr-FR", p.File("langue.txt"));
    }

    [Fact]
    public void StatusLineShowsTheLastNoticeAgain() {
        using var p = new HostProcess(UserData("ma-fiche.json", HostProcess.Draft), "solo");
        p.Send("press Identité RP/État");
        p.WaitFor("Identité : Rejoindre Fusion.");
        p.Send("press " + Save);
        p.WaitFor("Identité : Rejoindre une session Fusion.");
        // Shows presses the status entry again, so this checks that the status line repeats the
        // latest notice and not the first one.
        Assert.True(p.Shows("Identité : Rejoindre une session Fusion."));
    }

    [Fact]
    public void SavingAsHostStoresTheProfileUnderThePlatformId() {
        // 31/02/1990 is not a real date, so the first save is refused with the birth date rule.
        using var p = new HostProcess(UserData("ma-fiche.json", HostProcess.Draft.Replace("01/02/1990", "31/02/1990")), "host", FreePort().ToString());
        p.Send("press " + Save);
        p.WaitFor("Naissance : JJ/MM/AAAA entre 1900 et aujourd’hui.");
        // Ten backspaces are enough to clear a ten-character value such as "01/02/1990".
        var erase = string.Concat(System.Linq.Enumerable.Repeat("\\b", 10));
        p.Send($"type {Sheet}Naissance (8 chiffres) {erase}01021990", $"type {Sheet}NOM {erase}", "wait 0.6", "press " + Save);
        p.WaitFor("Champ vide ou trop long.");
        // An empty NOM makes the save fail, and no server file exists yet.
        Assert.False(System.IO.File.Exists(Path.Combine(p.Files, "identites-serveur.json")));
        p.Send($"type {Sheet}NOM Dupont", "wait 0.6", "press " + Save);
        p.WaitFor("Fiche enregistrée.");
        p.Send("wait 0.6", "press " + Save);
        p.WaitFor("Fiche enregistrée.");
        var stored = JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<ulong, IdentityProfile>>(p.File("identites-serveur.json"))[LabFusion.Network.FusionSession.PlatformBase];
        Assert.Matches("^RP-[0-9A-F]{12}$", stored.Number);
        Assert.Equal((DateTime.Today.ToString("dd/MM/yyyy"), "Dupont", "01/02/1990"), (stored.Issued, stored.LastName, stored.BirthDate));
        // The second save leaves a .bak, and the test expects the current card number to appear in
        // it.
        Assert.Contains(stored.Number, p.File("identites-serveur.json.bak"));
    }

    [Fact]
    public void SavingAsClientWaitsForTheHelloAndIsStoredUnderTheClientsId() {
        var port = FreePort().ToString();
        using var host = new HostProcess(UserData(), "host", port);
        host.WaitFor("BoneMenu > Identité RP.");
        using var client = new HostProcess(UserData("ma-fiche.json", HostProcess.Draft.Replace("Dupont", "Martin")), "join", port);
        client.Send("press " + Save);
        client.WaitFor("Identité : Synchronisation avec l’hôte…");
        client.WaitFor("Identité : Fiche enregistrée.");
        Assert.Contains("\"Martin\"", host.File("identites-serveur.json"));
        // The client's profile is stored under the next platform id after the host's. Dictionary
        // keys are written to JSON as strings, hence the quotes.
        Assert.Contains($"\"{LabFusion.Network.FusionSession.PlatformBase + 1}\"", host.File("identites-serveur.json"));
        client.Send("press " + Save, "press " + Save);
        client.WaitFor("Identité : Attendre avant de réessayer.");
    }

    [Fact]
    public void PhotographingTheAvatarGivesASmallPortrait() {
        using var p = new HostProcess(UserData(), "solo");
        p.Send("press Identité RP/Photographier mon avatar");
        p.WaitFor("Identité : Photo prête. Enregistre ta fiche pour l’appliquer.");
        var jpeg = Convert.FromBase64String(Draft(p).Photo);
        Assert.True(jpeg.Length <= IdentityRules.PhotoBytes);
        Assert.True(IdentityRules.Jpeg(jpeg));
        // Checks one pixel narrower, then one pixel shorter, must both fail. That pins the photo
        // to a full 160 × 200.
        Assert.False(IdentityRules.Jpeg(jpeg, 159, 200));
        Assert.False(IdentityRules.Jpeg(jpeg, 160, 199));
    }

    [Fact]
    public void ImportingPortraitJpgChecksItFirst() {
        using var p = new HostProcess(UserData(), "solo");
        const string import = "press Identité RP/Importer portrait.jpg (160 × 200)";
        p.Send(import);
        // With no portrait.jpg in the folder yet, the answer names the file it expects.
        p.WaitFor("portrait.jpg");
        System.IO.File.WriteAllBytes(Path.Combine(p.Files, "portrait.jpg"), RulesTests.Jpeg(width: 320));
        p.Send(import);
        p.WaitFor("Identité : Photo JPEG : dimensions maximum 160 × 200.");
        // In an empty UserData folder, typing a field is what writes ma-fiche.json, so the Photo
        // read next comes from a saved sheet and is still empty after the rejected import.
        p.Send($"type {Sheet}NOM Dupont");
        p.WaitFor("NOM = Dupont");
        Assert.Equal("", Draft(p).Photo);
        System.IO.File.WriteAllBytes(Path.Combine(p.Files, "portrait.jpg"), RulesTests.Jpeg());
        p.Send(import);
        p.WaitFor("Identité : Photo importée. Enregistre ta fiche.");
        Assert.Equal(Convert.ToBase64String(RulesTests.Jpeg()), Draft(p).Photo);
    }

    [Fact]
    public void SpawningParksTheCardAndRecallingItNeedsAFreeHand() {
        using var p = new HostProcess(UserData("ma-fiche.json", HostProcess.Draft), "host", FreePort().ToString());
        p.Send("press " + Spawn);
        p.WaitFor("Identité : Enregistrer ta fiche RP d’abord.");
        p.Send("wait 0.6", "press " + Save, "wait 0.6", "press " + Spawn);
        p.WaitFor("Identité : Carte suspendue devant toi • saisis-la.");
        p.Send("cards");
        // A spawned card hangs at (0, 1.4, 0.4) with gravity off. Grabbing it turns gravity on,
        // recalling is refused while it is held, and after a drop a recall parks it again with
        // gravity off.
        p.WaitFor("entity 1 position (0.000, 1.400, 0.400) useGravity False");
        p.Send("grab 1", "wait 1.2", "cards");
        p.WaitFor("entity 1 position (0.000, 1.400, 0.400) useGravity True");
        p.Send("press " + Spawn);
        p.WaitFor("Identité : Relâcher la carte avant de la rappeler.");
        p.Send("drop", "wait 1.2", "cards");
        p.WaitFor("entity 1 position (0.000, 1.400, 0.400) useGravity True");
        p.Send("press " + Spawn);
        p.WaitFor("Identité : Carte rappelée devant toi • saisis-la.");
        p.Send("cards");
        p.WaitFor("entity 1 position (0.000, 1.400, 0.400) useGravity False");
    }

    [Fact]
    public void EveryPeerSeesTheCardDrawnWithTheSheet() {
        var port = FreePort().ToString();
        using var host = new HostProcess(UserData("ma-fiche.json", HostProcess.Draft), "host", port);
        host.Send("press Identité RP/Photographier mon avatar", "wait 0.2", "press " + Save, "wait 0.6", "press " + Spawn);
        host.WaitFor("Carte suspendue devant toi");
        using var client = new HostProcess(UserData(), "join", port);
        client.Send("wait 1.5", "cards");
        // The client, which never spawned a card, sees the host's card as its only entity.
        client.WaitFor("entity 1 position (0.000, 1.400, 0.400) useGravity False meshes hidden");
        foreach (var face in new[] { "face 1: ", "face 2: " }) {
            var line = client.WaitFor(face + "CARTE D’IDENTITÉ");
            // Both faces list the sheet's fields in order. Nothing follows the bullet because the
            // draft gives no sex, and the card number starts with RP-.
            Assert.Contains("| NOM | Dupont | PRÉNOM | Jean | DATE DE NAISSANCE | 01/02/1990 | LIEU DE NAISSANCE | Lyon | NATIONALITÉ / SEXE | Française  •   | RP-", line);
            Assert.EndsWith("| [portrait 160x200]", line);
            Assert.DoesNotContain("PHOTO À AJOUTER", line);
        }
    }

    [Fact]
    public void PeersStayInStepWhenAPlayerLeavesAndTheLevelChanges() {
        var port = FreePort().ToString();
        using var host = new HostProcess(UserData("ma-fiche.json", HostProcess.Draft), "host", port);
        host.WaitFor("BoneMenu > Identité RP.");
        using var client = new HostProcess(UserData("ma-fiche.json", HostProcess.Draft.Replace("Dupont", "Martin")), "join", port);
        client.Send("press " + Save, "wait 0.6", "press " + Spawn);
        client.WaitFor("Carte suspendue devant toi");
        host.Send("press " + Save, "wait 0.6", "press " + Spawn, "wait 1", "cards");
        host.WaitFor("entities: 2");
        // When the client leaves, its card disappears from the host within the wait. A level
        // change then removes every card, and the host can spawn a fresh one.
        client.Quit();
        host.Send("wait 1.5", "cards");
        host.WaitFor("entities: 1");
        Assert.Contains("Dupont", host.WaitFor("face 1: "));
        host.Send("scene Autre.Niveau", "wait 0.2", "cards");
        host.WaitFor("entities: 0");
        host.Send("wait 0.5", "press " + Spawn, "wait 1", "cards");
        host.WaitFor("entities: 1");
    }
}
