/*
 * Writes a turbine power setpoint over a SCADA connection, reads it back, and prints it or the
 * first failing call's error.
 */
using System;
using DrameRia;

// Usage: dotnet run --project example -- HOST PORT
var api = new LTSCADAApi();
string errMsg, value;
if (api.Connect2(args[0], int.Parse(args[1]), 0, out errMsg)
    && api.DoFctWriteSingle("Turbine01.PowerSetpoint", "1500", out errMsg)
    && api.DoFctReadSingle("Turbine01.PowerSetpoint", out value, out errMsg))
    Console.WriteLine("Turbine01.PowerSetpoint = " + value);
else
    Console.WriteLine(errMsg);
api.DisConnect();
