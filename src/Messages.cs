/*
 * Every member is a parameterless static method that returns a one-letter string equal to its own
 * name. Upper- and lower-case pairs give different strings, A() and a() for instance. The pairs
 * run through X and x, and Y() is the last member. Nothing here holds state, so the calls may be
 * made in any order and any number of times.
 */
namespace CodeSigning {
  /// <summary>
  /// Stands in for the hidden string table: each member returns its own name, not the real text.
  /// </summary>
  internal static class Messages {
    /// <summary>
    /// A() gives "A". The tests place it before each option name when they build arguments, for
    /// example A() + "file", and place it again between a key and a value written in one argument.
    /// </summary>
    internal static string A() { return "A"; }
    internal static string a() { return "a"; }
    internal static string B() { return "B"; }
    /// <summary>
    /// b() gives "b". SettingsParserTests expect GetValue to return exactly this string for a key
    /// that has no value after it, such as a trailing thumbprint key.
    /// </summary>
    internal static string b() { return "b"; }
    internal static string C() { return "C"; }
    internal static string c() { return "c"; }
    internal static string D() { return "D"; }
    internal static string d() { return "d"; }
    internal static string E() { return "E"; }
    internal static string e() { return "e"; }
    internal static string F() { return "F"; }
    internal static string f() { return "f"; }
    internal static string G() { return "G"; }
    internal static string g() { return "g"; }
    internal static string H() { return "H"; }
    internal static string h() { return "h"; }
    internal static string I() { return "I"; }
    internal static string i() { return "i"; }
    internal static string J() { return "J"; }
    internal static string j() { return "j"; }
    internal static string K() { return "K"; }
    internal static string k() { return "k"; }
    internal static string L() { return "L"; }
    internal static string l() { return "l"; }
    internal static string M() { return "M"; }
    internal static string m() { return "m"; }
    internal static string N() { return "N"; }
    internal static string n() { return "n"; }
    internal static string O() { return "O"; }
    internal static string o() { return "o"; }
    internal static string P() { return "P"; }
    internal static string p() { return "p"; }
    internal static string Q() { return "Q"; }
    internal static string q() { return "q"; }
    internal static string R() { return "R"; }
    internal static string r() { return "r"; }
    internal static string S() { return "S"; }
    internal static string s() { return "s"; }
    internal static string T() { return "T"; }
    internal static string t() { return "t"; }
    internal static string U() { return "U"; }
    internal static string u() { return "u"; }
    internal static string V() { return "V"; }
    internal static string v() { return "v"; }
    internal static string W() { return "W"; }
    internal static string w() { return "w"; }
    internal static string X() { return "X"; }
    internal static string x() { return "x"; }
    /// <summary>
    /// Y() has no lower-case partner: unlike every letter before it, no y() method exists.
    /// </summary>
    internal static string Y() { return "Y"; }
  }
}
