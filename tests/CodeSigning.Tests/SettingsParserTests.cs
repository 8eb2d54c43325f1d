using Xunit;

namespace CodeSigning.Tests {
  /// <summary>
  /// The real splitter is hidden: Messages.A() stands in for it, so each argument is split on that
  /// placeholder (ignoring case), and keys and values here avoid it.
  /// </summary>
  public class SettingsParserTests {
    private static string Key(string name) {
      return Messages.A() + name;
    }

    private static string KeyWithValue(string name, string value) {
      return Messages.A() + name + Messages.A() + value;
    }

    [Fact]
    public void FirstValueOfAKeyIsKeptAndKeysIgnoreCase() {
      SettingsParser settings = new SettingsParser(new[] {
        Key("file"), "one.exe", Key("FILE"), "two.exe", KeyWithValue("url", "first"), KeyWithValue("url", "second") });

      Assert.Equal("one.exe", settings.GetValue("File"));
      Assert.Equal("first", settings.GetValue("url"));
      Assert.Null(settings.GetValue("subject"));
    }

    [Fact]
    public void KeysWithoutValuesStillGetAnEntry() {
      SettingsParser settings = new SettingsParser(new[] { Key("rfc3161"), Key("file"), "one.exe", Key("thumbprint") });

      Assert.Equal(Messages.b(), settings.GetValue("rfc3161"));
      Assert.Equal("one.exe", settings.GetValue("file"));
      Assert.Equal(Messages.b(), settings.GetValue("thumbprint"));
    }
  }
}
