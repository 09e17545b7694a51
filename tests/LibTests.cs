// The jobs of src/lib.cs, run against the PostgreSQL that stubs/postgres.sh loads, one test at a
// time, from a folder of the tests' own whose Profile/ they write.
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Dravonex.lib;
using Oracle.ManagedDataAccess.Client;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LibTests
{
	private static string folder = Path.Combine(Path.GetTempPath(), "dravonex-tests");
	private static string run = "T" + Guid.NewGuid().ToString("N");

	public LibTests()
	{
		Directory.CreateDirectory(Path.Combine(folder, "Profile"));
		// Restores the working directory before every test, because ProfileErrorsAreReported moves
		// it into an empty subfolder and DravonexProfiles looks for Profile/ relative to it.
		Directory.SetCurrentDirectory(folder);
		// The fields are station, database user, password, database, server, port and net flag, in
		// that order. This profile reaches the PostgreSQL database on localhost:5432 that
		// OracleConnection.Open connects to through Npgsql.
		WriteProfile("Test", "Test", "TEST1", "dravonex", "dravonex", "dravonex", "localhost", "5432", "1");
	}

	// Encodes a field the way DravonexProfiles.DeSzyfr decodes it: four skipped characters, then
	// hex bytes rotated left twice, the first fifteen of them dropped on decoding.
	private static string Encode(string value)
	{
		// For example, 'A' is 0x41: shifted left two it is 0x104, shifted right six it is 0x01,
		// and OR gives 0x105. The byte cast keeps 0x05, so 'A' is written as "05".
		return "ABCD" + string.Concat(("000000000000000" + value).Select(c => ((byte)((c << 2) | (c >> 6))).ToString("X2")));
	}

	private static void WriteProfile(string file, string firstLine, params string[] fields)
	{
		// The first line must match the file's name, or the profile is rejected, as the "Wrong"
		// case shows. Two blank lines follow, then one encoded field per line.
		File.WriteAllLines(Path.Combine(folder, "Profile", file + ".DravoNexProfil"),
			new[] { firstLine, "", "" }.Concat(fields.Select(Encode)));
	}

	private static DravonexDBComponents Connected()
	{
		var db = new DravonexDBComponents();
		// When Connect fails, the connection error text becomes the assertion's message.
		Assert.True(db.Connect("Test"), db.DB.errorMessage);
		return db;
	}

	/// <summary>
	/// The parameters are bound by name, so the order of the tuples does not matter. The return
	/// value is the count of affected rows.
	/// </summary>
	private static int Execute(OracleConnection connection, string text, params (string, object)[] parameters)
	{
		var command = new OracleCommand(text, connection);
		foreach (var (name, value) in parameters) command.Parameters.Add(name, value);
		return command.ExecuteNonQuery();
	}

	private static (string, int) RunExample(string options, string argument)
	{
		// Goes four folders up from where the test assembly runs, then into the example project.
		var example = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../example"));
		var start = new ProcessStartInfo("dotnet", $"run {options} --project \"{example}\" -- {argument}");
		// The working directory is the tests' folder, so the example reads the Profile/Test file
		// that the constructor writes.
		start.WorkingDirectory = folder;
		start.RedirectStandardOutput = true;
		using (var process = Process.Start(start))
		{
			// Reading all output before WaitForExit keeps a full output pipe from stalling the
			// child process.
			var output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			return (output, process.ExitCode);
		}
	}

	[Fact]
	public void ExampleTakesProfileFromCommandLine()
	{
		// This first run builds the example. The missing profile makes Connect fail, so the
		// example prints the profile error and exits with 1.
		var (output, code) = RunExample("", "-p=Missing");
		Assert.Equal(1, code);
		Assert.Contains("Brak pliku z profilem: Missing", output);
		(output, code) = RunExample("--no-build", "-profile=Test");
		Assert.Equal(0, code);
		Assert.Contains("Station: TEST1", output);
		// The type is atStacjaPaliw because tablesver holds Wersja "Stacja", which
		// ApplicationTypeIsReadFromTablesver puts back when it finishes.
		Assert.Contains("atStacjaPaliw", output);
	}

	[Fact]
	public void ProfileFieldsDecode()
	{
		WriteProfile("Full", "full", "STACJA 2", "user", "secret", "base", "server", "1521", "1");
		var profiles = new DravonexProfiles("Full");
		Assert.True(profiles.ProfilOK, profiles.errorMessage);
		var p = profiles.profil;
		Assert.Equal(new[] { "STACJA 2", "user", "secret", "base", "server", "1521" },
			new[] { p.StationName, p.DBUserName, p.DBPassword, p.DBname, p.DBSerwer, p.DBPort });
		// A net flag of "1" decodes to true.
		Assert.True(p.net);
	}

	[Fact]
	public void ProfileErrorsAreReported()
	{
		var missing = new DravonexProfiles("Missing");
		Assert.False(missing.ProfilOK);
		Assert.Contains("Brak pliku z profilem: Missing", missing.errorMessage);

		WriteProfile("Wrong", "Other", "S", "U", "P", "D", "H", "1", "1");
		var wrong = new DravonexProfiles("Wrong");
		Assert.False(wrong.ProfilOK);
		Assert.Contains("Niewłaściwa nazwa profilu w pliku", wrong.errorMessage);

		File.WriteAllLines(Path.Combine(folder, "Profile", "Short.DravoNexProfil"),
			new[] { "Short", "", "", "ABCD0102", Encode("U"), Encode("P"), Encode("D"), Encode("H"), Encode("1"), Encode("1") });
		var shortField = new DravonexProfiles("Short");
		Assert.False(shortField.ProfilOK);
		Assert.Contains("Błąd konwersji danych", shortField.errorMessage);

		// This folder has no Profile subfolder, so the error message names Profile. The
		// constructor moves back to the tests' folder before the next test.
		var empty = Directory.CreateDirectory(Path.Combine(folder, "empty")).FullName;
		Directory.SetCurrentDirectory(empty);
		var noFolder = new DravonexProfiles("Test");
		Assert.False(noFolder.ProfilOK);
		Assert.Contains("Profile", noFolder.errorMessage);
	}

	[Fact]
	public void ProfilExists()
	{
		var profiles = new DravonexProfiles("Test");
		Assert.True(profiles.ProfilExists("Test"));
		Assert.False(profiles.ProfilExists("Missing"));
	}

	[Fact]
	public void ConnectStrings()
	{
		WriteProfile("Xe", "Xe", "S", "u", "p", "XE", "", "1521", "0");
		WriteProfile("Host", "Host", "S", "u", "p", "dbhost", "", "1521", "0");
		var net = new DravonexDBAccess("Test").connectString;
		Assert.Contains("(HOST = localhost )(PORT = 5432)", net);
		Assert.Contains("(SERVICE_NAME = dravonex )", net);
		Assert.Contains("User Id = dravonex; Password =dravonex ;", net);
		var xe = new DravonexDBAccess("Xe").connectString;
		Assert.Contains("(HOST = 127.0.0.1 )(PORT = 1521)", xe);
		Assert.Contains("(SERVICE_NAME = XE )", xe);
		var host = new DravonexDBAccess("Host").connectString;
		Assert.Contains("(HOST = dbhost )(PORT = 1521)", host);
		Assert.Contains("(SERVICE_NAME = XE )", host);
	}

	[Fact]
	public void ConnectAndDisconnect()
	{
		var db = Connected();
		Assert.True(db.DB.connected);
		Assert.False(string.IsNullOrEmpty(db.DB.serverVersion));
		Assert.Equal(ConnectionState.Open, db.connection.State);
		Assert.NotNull(db.globalReg);
		Assert.NotNull(db.localReg);
		db.Disconnect();
		// Disconnect sets the connection and both registries to null.
		Assert.Null(db.connection);
		Assert.Null(db.globalReg);
		Assert.Null(db.localReg);
	}

	[Fact]
	public void WrongPasswordGivesServerError()
	{
		// Only the password differs from Test, so the error text comes from PostgreSQL through
		// Npgsql.
		WriteProfile("Bad", "Bad", "TEST1", "dravonex", "wrong", "dravonex", "localhost", "5432", "1");
		var db = new DravonexDBComponents();
		Assert.False(db.Connect("Bad"));
		Assert.Contains("password authentication failed", db.DB.errorMessage);
	}

	[Theory]
	[InlineData("Stacja", ApplicationType.atNieokreslona, ApplicationType.atStacjaPaliw)]
	[InlineData("Centrala", ApplicationType.atNieokreslona, ApplicationType.atCentrala)]
	[InlineData("Hurtownia", ApplicationType.atNieokreslona, ApplicationType.atHurtowniaPaliw)]
	[InlineData("Nieznana", ApplicationType.atCentrala, ApplicationType.atCentrala)]
	public void ApplicationTypeIsReadFromTablesver(string wersja, ApplicationType given, ApplicationType expected)
	{
		var db = Connected();
		// With no where clause, this update changes every row of tablesver.
		string update = "update tablesver set MajVersion=:MAJ, MinVersion=:MIN, Wersja=:WERSJA";
		Execute(db.connection, update, ("MAJ", 3), ("MIN", 7), ("WERSJA", wersja));
		try
		{
			// The connection is closed here so the test can check that GetApplicationType works on
			// a closed connection and leaves it closed.
			db.connection.Close();
			long majVersion = 0, minVersion = 0;
			var appType = given;
			db.GetApplicationType(ref majVersion, ref minVersion, ref appType);
			// An unknown Wersja such as "Nieznana" leaves the caller's value as it was, which is
			// why given and expected match in that case.
			Assert.Equal(expected, appType);
			Assert.Equal((3L, 7L), (majVersion, minVersion));
			Assert.Equal(ConnectionState.Closed, db.connection.State);
		}
		finally
		{
			// Reopens the connection and puts back version 1.0 and "Stacja", even when an
			// assertion fails, so the other tests see the usual state.
			db.connection.Open();
			Execute(db.connection, update, ("MAJ", 1), ("MIN", 0), ("WERSJA", "Stacja"));
			db.Disconnect();
		}
	}

	[Fact]
	public void TypedValuesRoundTrip()
	{
		var reg = Connected().globalReg;
		var when = new DateTime(2026, 12, 13, 10, 20, 30);
		Assert.True(reg.setStr(run, "S", "tekst"));
		Assert.True(reg.setInt(run, "I", -42));
		Assert.True(reg.setDec(run, "F", 12.3456m));
		Assert.True(reg.setBool(run, "L", true));
		Assert.True(reg.setDateTime(run, "D", when));
		Assert.Equal("tekst", reg.getStr(run, "S"));
		// A true fourth argument returns the text in upper case.
		Assert.Equal("TEKST", reg.getStr(run, "S", "", true));
		Assert.Equal(-42, reg.getInt(run, "I"));
		Assert.Equal(12.3456m, reg.getDec(run, "F"));
		Assert.True(reg.getBool(run, "L"));
		// The DateTime round-trips to the second.
		Assert.Equal(when, reg.getDateTime(run, "D"));
	}

	[Fact]
	public void ExistingVariableIsUpdatedInPlace()
	{
		var db = Connected();
		Assert.True(db.globalReg.setInt(run, run, 5));
		// The second set must update the existing row and not insert another, so the count below
		// is one.
		Assert.True(db.globalReg.setInt(run, run, 7));
		Assert.Equal(7, db.globalReg.getInt(run, run));
		var count = new OracleCommand("select count(*) as N from rejestr where keyType='V' and name=:NAME", db.connection);
		count.Parameters.Add("NAME", run);
		var rec = count.ExecuteReader();
		Assert.True(rec.Read());
		// PostgreSQL returns count(*) as a 64-bit integer.
		Assert.Equal(1L, Convert.ToInt64(rec["N"]));
	}

	[Fact]
	public void MissingVariableGivesDefaultAndIsStoredOnRequest()
	{
		var reg = Connected().localReg;
		Assert.Equal(7, reg.getInt(run, "Missing", 7));
		// Without createIfNotExists the default is not stored, so each call returns its own
		// default.
		Assert.Equal(8, reg.getInt(run, "Missing", 8));
		reg.createIfNotExists = true;
		Assert.Equal("first", reg.getStr(run, "Created", "first"));
		reg.createIfNotExists = false;
		// With createIfNotExists on, "first" was stored, so a later default is ignored.
		Assert.Equal("first", reg.getStr(run, "Created", "second"));
	}

	[Fact]
	public void DateTimeFromText()
	{
		var reg = Connected().globalReg;
		Assert.True(reg.setDateTime(run, "Seconds", "2026-12-13 10:20:30"));
		Assert.True(reg.setDateTime(run, "Minutes", "2026-12-13 10:20"));
		Assert.True(reg.setDateTime(run, "Day", "2026-12-13"));
		// Day-first dotted text is rejected and nothing is stored, so the read below falls back to
		// its default.
		Assert.False(reg.setDateTime(run, "Other", "13.12.2026"));
		Assert.Equal(new DateTime(2026, 12, 13, 10, 20, 30), reg.getDateTime(run, "Seconds"));
		Assert.Equal(new DateTime(2026, 12, 13, 10, 20, 0), reg.getDateTime(run, "Minutes"));
		Assert.Equal(new DateTime(2026, 12, 13), reg.getDateTime(run, "Day"));
		Assert.Equal("missing", reg.getStr(run, "Other", "missing"));
	}

	[Fact]
	public void GlobalAndLocalRegistriesAreSeparate()
	{
		var db = Connected();
		Assert.True(db.globalReg.setStr(run, "Where", "global"));
		// The same section and name hold separate values in each registry.
		Assert.True(db.localReg.setStr(run, "Where", "local"));
		Assert.Equal("global", db.globalReg.getStr(run, "Where"));
		Assert.Equal("local", db.localReg.getStr(run, "Where"));
	}

	[Fact]
	public void LoggedUserHasOwnRegistry()
	{
		var db = Connected();
		// userReg stays null until a user name is set.
		Assert.Null(db.userReg);
		Assert.True(db.setLoggedUsername("jan"));
		Assert.True(db.localReg.setStr(run, "Who", "station"));
		Assert.True(db.userReg.setStr(run, "Who", "jan"));
		Assert.Equal("jan", db.userReg.getStr(run, "Who"));
		Assert.Equal("station", db.localReg.getStr(run, "Who"));
		// An empty user name is refused.
		Assert.False(db.setLoggedUsername(""));
	}
}
