// The one short example of Dravonex.lib. Run it from example/: the profile comes from the command
// line (-profile=NAME or -p=NAME, else Default), read from Profile/NAME.DravoNexProfil.
using System;
using Dravonex.lib;

var db = new DravonexDBComponents();
if (!db.Connect())
{
	Console.WriteLine("Profile error: " + db.DB.profiles.errorMessage);
	Console.WriteLine("Connection error: " + db.DB.errorMessage);
	return 1;
}
Console.WriteLine("Station: " + db.DB.profiles.profil.StationName);
Console.WriteLine("Server version: " + db.DB.serverVersion);
long majVersion = 0, minVersion = 0;
var appType = ApplicationType.atNieokreslona;
db.GetApplicationType(ref majVersion, ref minVersion, ref appType);
Console.WriteLine($"Database version: {majVersion}.{minVersion}, application type: {appType}");

db.localReg.setInt("Example", "Starts", db.localReg.getInt("Example", "Starts", 0) + 1);
db.globalReg.setStr("Example", "Station", db.DB.profiles.profil.StationName);
db.setLoggedUsername(Environment.UserName);
db.userReg.setDateTime("Example", "LastStart", DateTime.Now);
Console.WriteLine("Starts (localReg): " + db.localReg.getInt("Example", "Starts"));
Console.WriteLine("Station (globalReg): " + db.globalReg.getStr("Example", "Station"));
Console.WriteLine("Last start (userReg): " + db.userReg.getDateTime("Example", "LastStart"));
db.Disconnect();
return 0;
