// Stand-in wiring (stubs/OleDb): compiled into each project that uses OleDb, so that the code's
// OleDb names mean the stand-in assembly, which hands on to PostgreSQL, and not Mono's
// System.Data.OleDb, which only throws NotImplementedException.
extern alias OleDbStandIn;
global using OleDbConnection = OleDbStandIn::System.Data.OleDb.OleDbConnection;
global using OleDbCommand = OleDbStandIn::System.Data.OleDb.OleDbCommand;
global using OleDbParameter = OleDbStandIn::System.Data.OleDb.OleDbParameter;
global using OleDbType = OleDbStandIn::System.Data.OleDb.OleDbType;
