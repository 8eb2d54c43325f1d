/*
 * Turns command-line arguments into a dictionary of named values, using two patterns supplied by
 * Messages.A() and Messages.a(). A key can carry its value in the same argument or in the one
 * after it. A key with no value gets a default, and GetValue reads the finished dictionary.
 */
using System;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

namespace CodeSigning {
  public class SettingsParser {
    private StringDictionary values;

    public SettingsParser(string[] args) {
      this.values = new StringDictionary();
      Regex splitter = new Regex(Messages.A(), RegexOptions.IgnoreCase | RegexOptions.Compiled);
      Regex remover = new Regex(Messages.a(), RegexOptions.IgnoreCase | RegexOptions.Compiled);
      string currentKey = null;
      foreach (string arg in args) {
        // Splitting into at most three parts selects the case. One part is a value for the pending
        // key, two parts are a key without a value, and three parts are a key with an inline
        // value.
        string[] parts = splitter.Split(arg, 3);
        switch (parts.Length) {
          case 1:
            if (currentKey != null) {
              // The first value for a key wins, and any later occurrence is ignored.
              if (!this.values.ContainsKey(currentKey)) {
                parts[0] = remover.Replace(parts[0], Messages.B());
                this.values.Add(currentKey, parts[0]);
              }
              currentKey = null;
            }
            break;
          case 2:
            // A pending key is stored with the default from Messages.b() before the new key
            // replaces it.
            if (currentKey != null && !this.values.ContainsKey(currentKey))
              this.values.Add(currentKey, Messages.b());
            currentKey = parts[1];
            break;
          case 3:
            if (currentKey != null && !this.values.ContainsKey(currentKey))
              this.values.Add(currentKey, Messages.b());
            currentKey = parts[1];
            if (!this.values.ContainsKey(currentKey)) {
              parts[2] = remover.Replace(parts[2], Messages.B());
              this.values.Add(currentKey, parts[2]);
            }
            currentKey = null;
            break;
        }
      }
      // A key left pending at the end of the arguments also gets the default.
      if (currentKey != null && !this.values.ContainsKey(currentKey))
        this.values.Add(currentKey, Messages.b());
    }

    /// <summary>
    /// Lookups go through the StringDictionary indexer, which ignores key case and gives null for a
    /// key that was never seen.
    /// </summary>
    public string GetValue(string key) {
      return this.values[key];
    }
  }
}
