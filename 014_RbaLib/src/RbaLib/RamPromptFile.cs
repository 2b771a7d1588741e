/*
 * Holds one language's prompt texts, loaded from a byte image tagged with a version, plus built-in
 * text for ids that were not loaded. Create checks the version byte and hands version 1 to
 * ParseV1, which splits NUL-separated UTF-8 strings. A failure still returns a usable object with
 * no prompts, and the reason is reported through FileStatus.
 */
using System;
using System.Globalization;
using System.Text;

namespace RbaLib {
  internal class RamPromptFile {
    public enum FileStatus {
      Valid,

      MissingOrEmptyFile,

      UnsupportedVersion,

      FileCorrupt
    }

    /// <summary>
    /// Ids are 1-based, so the highest id equals the number of loaded prompts.
    /// </summary>
    public int HighestPromptId => _prompts.Length;

    public string this[int promptId] {
      get {
        // Id 3 reads _prompts[2]. Id 0, and ids past the loaded count, go to GetDefaultPrompt with
        // the decremented value.
        promptId--;
        return promptId >= 0 && promptId < _prompts.Length ? _prompts[promptId] : GetDefaultPrompt(promptId);
      }
    }

    private readonly string _language_code;
    private readonly string[] _prompts;

    internal RamPromptFile(string language_code)
      : this(language_code, new string[0]) {
    }

    private RamPromptFile(string language_code, string[] prompts) {
      _language_code = language_code;
      _prompts = prompts;
    }

    private string GetDefaultPrompt(int promptId) {
      // Adds 1 back so the cases match the caller's ids. Unlisted ids give the language code plus
      // the zero-based number: code "EN" with id 12 gives "EN11".
      switch (promptId + 1) {
        case 1:
          return "Use `TYPE`?\nEnter to confirm";
        case 2:
          return "Amount OK? \n£`AMOUNT`";
        case 3:
          return "Approved";
        case 4:
          return "Decline";
        case 5:
          return "Check Signature";
        case 6:
          return "Please wait...";
        case 7:
          return "Press F1 for\nmanual entry";
        case 8:
          return "PIN ERROR";
        case 9:
          return "Lane closed";
        case 10:
          return "Complete";
        case 44:
          return "Swipe Card";
        case 68:
          return "Select Account";
        case 69:
          return "Checking";
        case 70:
          return "Savings";
        case 71:
          return "Credit";
        case 72:
          return "Debit";

        default:
          return _language_code + promptId.ToString(CultureInfo.InvariantCulture);
      }
    }

    public static RamPromptFile Create(string language_code, byte[] contents, out FileStatus fileStatus) {
      if (contents == null || contents.Length == 0) {
        fileStatus = FileStatus.MissingOrEmptyFile;
        return new RamPromptFile(language_code);
      }

      switch (contents[0]) {
        case 1:
          return ParseV1(language_code, contents, out fileStatus);

        default:
          fileStatus = FileStatus.UnsupportedVersion;
          return new RamPromptFile(language_code);
      }
    }

    private static RamPromptFile ParseV1(string language_code, byte[] contents, out FileStatus fileStatus) {
      fileStatus = FileStatus.Valid;
      // Byte 0 is the version and the last byte must be NUL. If a NUL exists but is not last, the
      // status is FileCorrupt, yet the text up to that NUL is still used.
      var lastIndex = Array.LastIndexOf(contents, (byte)0);
      if (lastIndex != contents.Length - 1) {
        fileStatus = FileStatus.FileCorrupt;
        if (lastIndex < 0) {
          return new RamPromptFile(language_code);
        }
      }

      string[] prompts;
      if (lastIndex < 0) {
        prompts = new string[0];
      }
      else {
        // Example: 01 'A' 00 'B' 00 gives lastIndex 4. Three bytes "A\0B" are decoded and split
        // into "A" and "B".
        var s = Encoding.UTF8.GetString(contents, 1, lastIndex - 1);
        prompts = s.Split((char)0);

      }
      return new RamPromptFile(language_code, prompts);
    }
  }
}
