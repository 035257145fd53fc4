/*
 * Checks the identity card rules without a game session: which JPEG photos are accepted, how
 * base64 photos are decoded, how a profile is validated against a fixed today, how birth date
 * typing is helped, and how the JSON-backed IdentityStore checks what it loads and saves. Test
 * photos come from Jpeg, which builds the smallest marker sequence the reader must walk, so each
 * case changes a single byte or size. Store tests write to fresh temporary directories, and test
 * parallelization is switched off for the whole assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using BonelabRP.Identite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BonelabRP.Identite.Tests;

/// <summary>
/// Jpeg lays out a start-of-image marker, a comment segment whose length field is padding + 2, a
/// 13-byte frame header with one component, a 13-byte scan segment ending in one data byte, and an
/// end-of-image marker. A default image is therefore 32 bytes, and each padding byte adds one.
/// </summary>
public class RulesTests {
    /// <summary>
    /// A minimal JPEG: start of image, one frame header, start of scan, one data byte, end of image.
    /// </summary>
    internal static byte[] Jpeg(int width = 160, int height = 200, byte frame = 0xC0, byte precision = 8, int padding = 0) =>
        new byte[] { 0xFF, 0xD8, 0xFF, 0xFE, (byte)((padding + 2) >> 8), (byte)(padding + 2) }.Concat(new byte[padding])
            .Concat(new byte[] { 0xFF, frame, 0x00, 0x0B, precision, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, 0x01, 0x01, 0x11, 0x00 })
            .Concat(new byte[] { 0xFF, 0xDA, 0x00, 0x08, 0x01, 0x01, 0x00, 0x00, 0x3F, 0x00, 0x12, 0xFF, 0xD9 }).ToArray();

    /// <summary>
    /// Every required field is filled; birth is the only field varied here, and tests change the
    /// returned object for other cases.
    /// </summary>
    static IdentityProfile Profile(string birth = "01/02/1990") => new() { LastName = "Dupont", FirstName = "Jean", BirthDate = birth, BirthPlace = "Lyon", Nationality = "Française" };

    [Fact]
    public void JpegReadsOnlyAcceptableFrameHeaders() {
        // Baseline (C0) and progressive (C2) frames at the 160 × 200 maximum are accepted.
        Assert.True(IdentityRules.Jpeg(Jpeg()));
        Assert.True(IdentityRules.Jpeg(Jpeg(frame: 0xC2)));
        // One pixel over either maximum, or a zero width, is refused.
        Assert.False(IdentityRules.Jpeg(Jpeg(width: 161)));
        Assert.False(IdentityRules.Jpeg(Jpeg(height: 201)));
        Assert.False(IdentityRules.Jpeg(Jpeg(width: 0)));
        // Frame types C1 and C3, and a 12-bit sample precision, are refused even when the size is
        // valid.
        Assert.False(IdentityRules.Jpeg(Jpeg(frame: 0xC1)));
        Assert.False(IdentityRules.Jpeg(Jpeg(frame: 0xC3)));
        Assert.False(IdentityRules.Jpeg(Jpeg(precision: 12)));
        // Overwriting the final D9 leaves no end-of-image marker.
        var noEnd = Jpeg(); noEnd[^1] = 0x00;
        Assert.False(IdentityRules.Jpeg(noEnd));
        // With the second byte set to D9, the data opens with FF D9 instead of the start-of-image
        // marker.
        var noStart = Jpeg(); noStart[1] = 0xD9;
        Assert.False(IdentityRules.Jpeg(noStart));
        // A frame header that never reaches a start of scan pictures nothing.
        Assert.False(IdentityRules.Jpeg(Jpeg().Take(19).Concat(new byte[] { 0xFF, 0xD9 }).ToArray()));
        // Padding of PhotoBytes makes the array 32 bytes longer than IdentityRules.PhotoBytes, so
        // the size rule alone must refuse it.
        Assert.False(IdentityRules.Jpeg(Jpeg(padding: IdentityRules.PhotoBytes)));
    }

    [Fact]
    public void PhotoChecksBase64SizeAndPicture() {
        // An empty string yields an empty array rather than an error, and a valid encoding
        // round-trips to the same bytes.
        Assert.Empty(IdentityRules.Photo(""));
        Assert.Equal(Jpeg(), IdentityRules.Photo(Convert.ToBase64String(Jpeg())));
        Assert.Equal("Photo invalide.", Assert.Throws<InvalidOperationException>(() => IdentityRules.Photo("pas du base64!")).Message);
        // 22004 'A' characters are well-formed base64, since 22004 is a multiple of 4, so this
        // refusal comes from the text length and not from its syntax.
        Assert.Equal("Photo trop volumineuse.", Assert.Throws<InvalidOperationException>(() => IdentityRules.Photo(new string('A', 22004))).Message);
        // Padding 16400 gives 16432 bytes, whose base64 is 5478 × 4 = 21912 characters. That
        // passes the text length check, so the JPEG size rule is what reports the failure.
        Assert.Equal("Photo JPEG invalide (16 Ko maximum).", Assert.Throws<InvalidOperationException>(() => IdentityRules.Photo(Convert.ToBase64String(Jpeg(padding: 16400)))).Message);
        // A width of 320 is a well-formed JPEG that fails only the 160 × 200 limit, which has its
        // own message.
        Assert.Equal("Photo JPEG : dimensions maximum 160 × 200.", Assert.Throws<InvalidOperationException>(() => IdentityRules.Photo(Convert.ToBase64String(Jpeg(width: 320)))).Message);
    }

    [Fact]
    public void ValidateChecksBirthDateAndFields() {
        // A fixed today keeps the date bounds reproducible: 24/12/2026 is the last birth date
        // accepted.
        var today = new DateTime(2026, 12, 24);
        // Eight bare digits are normalized to 01/02/1990, the owner argument is copied in, and
        // Number and Issued come back empty.
        var p = IdentityRules.Validate(Profile("01021990"), 7, today);
        Assert.Equal((7UL, "01/02/1990", "", ""), (p.Owner, p.BirthDate, p.Number, p.Issued));
        Assert.Equal("24/12/2026", IdentityRules.Validate(Profile("24/12/2026"), 7, today).BirthDate);
        // Each bad date gets the same message: the day after today, a date before 1900, 31
        // February, unpadded parts and an empty string.
        foreach (var bad in new[] { "25/12/2026", "31/12/1899", "31/02/1990", "1/2/3", "" })
            Assert.Equal("Naissance : JJ/MM/AAAA entre 1900 et aujourd’hui.", Assert.Throws<InvalidOperationException>(() => IdentityRules.Validate(Profile(bad), 7, today)).Message);
        // A null profile throws the same exception type.
        Assert.Throws<InvalidOperationException>(() => IdentityRules.Validate(null, 7, today));
        // A field holding only whitespace counts as empty.
        var empty = Profile(); empty.FirstName = "  ";
        Assert.Equal("Champ vide ou trop long.", Assert.Throws<InvalidOperationException>(() => IdentityRules.Validate(empty, 7, today)).Message);
        // 33 characters exceed the length limit for a name.
        var longName = Profile(); longName.LastName = new string('A', 33);
        Assert.Throws<InvalidOperationException>(() => IdentityRules.Validate(longName, 7, today));
        // An embedded newline is refused as a control character.
        var control = Profile(); control.BirthPlace = "Ly\non";
        Assert.Throws<InvalidOperationException>(() => IdentityRules.Validate(control, 7, today));
        // A null Sex becomes an empty string, a Number supplied by the caller is discarded, and
        // surrounding spaces are trimmed.
        var optional = Profile(); optional.Sex = null; optional.Number = "RP-X"; optional.LastName = " Dupont ";
        var safe = IdentityRules.Validate(optional, 7, today);
        Assert.Equal(("", "", "Dupont"), (safe.Sex, safe.Number, safe.LastName));
    }

    [Fact]
    public void BirthInputFormatsWhileTypingAndNormalizesOnSubmit() {
        // Format keeps only digits, at most eight, and inserts slashes after the day and the
        // month: typing 12 shows 12/ so the next digit lands in the month.
        Assert.Equal("1", IdentityBirthInput.Format("1"));
        Assert.Equal("12/", IdentityBirthInput.Format("12"));
        Assert.Equal("19/90", IdentityBirthInput.Format("1990"));
        Assert.Equal("01/02/1990", IdentityBirthInput.Format("01021990"));
        // The letter and the existing slash are dropped, and the digits past the eighth (1234) are
        // cut.
        Assert.Equal("01/02/1990", IdentityBirthInput.Format("01a02/19901234"));
        // The second argument is the previous text. Going from 12/ to 12 deletes the slash, so the
        // digit before it goes too, leaving 1.
        Assert.Equal("1", IdentityBirthInput.Format("12", "12/"));
        // Normalize trims and formats eight digits but returns any other text unchanged, leaving
        // Validate to reject it.
        Assert.Equal("01/02/1990", IdentityBirthInput.Normalize(" 01021990 "));
        Assert.Equal("1/2/3", IdentityBirthInput.Normalize("1/2/3"));
        Assert.Equal("0102199a", IdentityBirthInput.Normalize("0102199a"));
    }

    /// <summary>
    /// A string is written as it is; any other object is serialized to JSON. Each call uses a new
    /// temporary directory, so tests never share a file.
    /// </summary>
    static string Store(object content) {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "identites-serveur.json");
        File.WriteAllText(file, content as string ?? JsonSerializer.Serialize(content));
        return file;
    }

    [Fact]
    public void StoreRefusesInconsistentFiles() {
        // A validated profile for owner 5 that carries a number forms a consistent record.
        var good = IdentityRules.Validate(Profile(), 5, DateTime.Today); good.Number = "RP-1";
        Assert.NotNull(new IdentityStore(Store(new System.Collections.Generic.Dictionary<ulong, IdentityProfile> { [5] = good })).Get(5));
        // The same record under key 6 is refused, because the key disagrees with its Owner of 5.
        Assert.Throws<InvalidDataException>(() => new IdentityStore(Store(new System.Collections.Generic.Dictionary<ulong, IdentityProfile> { [6] = good })));
        var other = IdentityRules.Validate(Profile(), 6, DateTime.Today); other.Number = "RP-1";
        // Two owners holding RP-1 are refused as duplicates.
        Assert.Equal("Numéros dupliqués.", Assert.Throws<InvalidDataException>(() => new IdentityStore(Store(new System.Collections.Generic.Dictionary<ulong, IdentityProfile> { [5] = good, [6] = other }))).Message);
        other.Number = "";
        // A stored record with an empty number is refused as inconsistent.
        Assert.Equal("Base d’identités incohérente.", Assert.Throws<InvalidDataException>(() => new IdentityStore(Store(new System.Collections.Generic.Dictionary<ulong, IdentityProfile> { [6] = other }))).Message);
        // The JSON text null deserializes to no dictionary at all and gets its own message.
        Assert.Equal("Fichier d’identités vide.", Assert.Throws<InvalidDataException>(() => new IdentityStore(Store("null"))).Message);
    }

    [Fact]
    public void StoreSaveNumbersNewOwnersAndKeepsABackup() {
        // The file does not exist yet, so the store starts empty and creates the file on the first
        // Save.
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "identites-serveur.json");
        var store = new IdentityStore(file);
        var first = store.Save(5, Profile());
        // A new owner gets RP- followed by 12 uppercase hex digits, with today as the issue date.
        Assert.Matches("^RP-[0-9A-F]{12}$", first.Number);
        Assert.Equal(DateTime.Today.ToString("dd/MM/yyyy"), first.Issued);
        // The first write has no previous file, so no .bak is made.
        Assert.False(File.Exists(file + ".bak"));
        var before = File.ReadAllText(file);
        // On an update the supplied Number and Issued are ignored and the stored ones kept, while
        // FirstName changes.
        var changed = Profile(); changed.FirstName = "Paul"; changed.Number = "RP-FORGED"; changed.Issued = "01/01/2000";
        var second = store.Save(5, changed);
        Assert.Equal((first.Number, first.Issued, "Paul"), (second.Number, second.Issued, second.FirstName));
        // Before the rewrite, the previous file content is copied to .bak unchanged.
        Assert.Equal(before, File.ReadAllText(file + ".bak"));
        Assert.NotEqual(first.Number, store.Save(6, Profile()).Number);
        var saved = File.ReadAllText(file);
        // A failed validation leaves both the in-memory record and the file untouched.
        Assert.Throws<InvalidOperationException>(() => store.Save(5, Profile("99/99/9999")));
        Assert.Equal("Paul", store.Get(5).FirstName);
        Assert.Equal(saved, File.ReadAllText(file));
        // A fresh store loaded from the same file sees the saved number.
        Assert.Equal(second.Number, new IdentityStore(file).Get(5).Number);
    }
}
