/*
 * Works out masked card numbers, cardholder names and expiry dates from magnetic-stripe track
 * data, or from the payment state of an operation when it holds the PAN. The static methods parse
 * raw track strings by their separators: '^' splits track 1 and '=' splits track 2. Each one comes
 * in a SecretString form and a plain string form. An instance holds a swipe event and a payment
 * state, and the instance GetMaskedPan tries the state's PAN values before falling back to the
 * event's track 2 data.
 */
using System;
using System.Text;

namespace MsrLib
{
  public class MsrPaymentUtil
  {
    public MsrPaymentUtil(IMsrPaymentOperation operation, MsrOperationEventArgs e)
      : this(e, GetPaymentState(operation))
    {
    }

    public MsrPaymentUtil(MsrOperationEventArgs e)
      : this(e, null)
    {
    }

    /// <summary>
    /// A null paymentState is replaced by the shared empty state, so _state is never null after
    /// construction.
    /// </summary>
    public MsrPaymentUtil(MsrOperationEventArgs e, PaymentState paymentState)
    {
      _event = e;
      _state = paymentState ?? _dummyState;
    }

    private static PaymentState GetPaymentState(IMsrPaymentOperation op)
    {
      return op == null ? null : op.PaymentState;
    }

    private PaymentState State { get { return _state; } }

    public string GetMaskedPan64()
    {
      return this.GetMaskedPan('X', 6, 4);
    }

    public string GetMaskedPanLast4()
    {
      return this.GetMaskedPan('X', 0, 4);
    }

    /// <summary>
    /// Returns the text between the first and second '^', e.g. "B12^DOE/J^25" gives "DOE/J". If
    /// either '^' is missing, it returns null.
    /// </summary>
    public static string ExtractNameFromTrack1(SecretString track1)
    {
      int firstHat = track1.IndexOf('^');
      if (firstHat < 0)
      {
        return null;
      }
      int nameStartIndex = firstHat + 1;
      int secondHat = track1.IndexOf('^', nameStartIndex);
      if (secondHat < 0)
      {
        return null;
      }
      return track1.Substring(nameStartIndex, secondHat-nameStartIndex);
    }

    public static string ExtractNameFromTrack1(string track1)
    {
      int firstHat = track1.IndexOf('^');
      if (firstHat < 0)
      {
        return null;
      }
      int nameStartIndex = firstHat + 1;
      int secondHat = track1.IndexOf('^', nameStartIndex);
      if (secondHat < 0)
      {
        return null;
      }
      return track1.Substring(nameStartIndex, secondHat - nameStartIndex);
    }

    /// <summary>
    /// Skips the first character before the PAN and returns everything up to the first '^', e.g.
    /// "B1234^..." gives "1234". If '^' is missing or directly follows that character, the PAN
    /// would be empty and null is returned. The caller owns the returned SecretString.
    /// </summary>
    public static SecretString ExtractPanFromTrack1(SecretString track1)
    {
      var hatIndex = track1.IndexOf('^');
      if (hatIndex < 0)
      {
        return null;
      }
      if (hatIndex == 1)
      {
        return null;
      }
      return track1.Subarray(1, hatIndex - 1);
    }

    public static string ExtractPanFromTrack1(string track1)
    {
      var hatIndex = track1.IndexOf('^');
      if (hatIndex < 0)
      {
        return null;
      }
      if (hatIndex == 1)
      {
        return null;
      }
      return track1.Substring(1, hatIndex - 1);
    }

    /// <summary>
    /// The PAN runs up to the first '='. A leading ';' sentinel is skipped, and equalIndex is
    /// lowered by one so it becomes the PAN length: ";1234=25" gives start 1 and length 4, so
    /// "1234". If there is no '=', it returns null when nullIfUnavailable is set and throws
    /// otherwise.
    /// </summary>
    public static SecretString ExtractPanFromTrack2(SecretString track2, bool nullIfUnavailable)
    {
      var equalIndex = track2.IndexOf('=');
      if (equalIndex < 0)
      {
        if (nullIfUnavailable)
        {
          return null;
        }
        throw new InvalidOperationException("No '=' found in track2");
      }
      int start = 0;
      if (track2[0] == ';')
      {
        start++;
        equalIndex--;
      }
      
      return track2.Subarray(start, equalIndex);
    }

    public static string ExtractPanFromTrack2(string track2)
    {
      var equalIndex = track2.IndexOf('=');
      if (equalIndex < 0)
      {
        throw new InvalidOperationException("No '=' found in track2");
      }
      int start = 0;
      if (track2[0] == ';')
      {
        start++;
        equalIndex--;
      }

      return track2.Substring(start, equalIndex);
    }

    /// <summary>
    /// Keeps prelen leading and postlen trailing characters and masks the rest. A 16-character PAN
    /// with 6 and 4 gives 6 digits, 6 mask characters and 4 digits. A value shorter than prelen +
    /// postlen is returned unmasked.
    /// </summary>
    public static string GetMaskedPan(SecretString pan, char maskChar, int prelen, int postlen)
    {
      if (pan.Length < prelen + postlen)
      {
        return pan.ToNativeString();
      }
      var sb = new StringBuilder(pan.Length);
      if (prelen > 0)
      {
        sb.Append(pan.Substring(0, prelen));
      }
      sb.Append(maskChar, pan.Length - (prelen + postlen));
      if (postlen > 0)
      {
        sb.Append(pan.Substring(pan.Length-postlen, postlen));
      }
      return sb.ToString();
    }

    public static string GetMaskedPan(string mpan, char maskChar, int prelen, int postlen)
    {
      if (mpan.Length < prelen + postlen)
      {
        return mpan;
      }
      var sb = new StringBuilder(mpan.Length);
      if (prelen > 0)
      {
        sb.Append(mpan.Substring(0, prelen));
      }
      sb.Append(maskChar, mpan.Length - (prelen + postlen));
      if (postlen > 0)
      {
        sb.Append(mpan.Substring(mpan.Length - postlen, postlen));
      }
      return sb.ToString();
    }

    /// <summary>
    /// The extracted PAN is disposed once the masked string has been built.
    /// </summary>
    public static string GetMaskedPanFromTrack1(SecretString track1, char maskChar, int prelen, int postlen)
    {
      using (var pan = ExtractPanFromTrack1(track1))
      {
        return GetMaskedPan(pan, maskChar, prelen, postlen);
      }
    }

    public static string GetMaskedPanFromTrack1(string track1, char maskChar, int prelen, int postlen)
    {
      return GetMaskedPan(ExtractPanFromTrack1(track1), maskChar, prelen, postlen);
    }

    public static string GetMaskedPanFromTrack2(SecretString track2, char maskChar, int prelen, int postlen)
    {
      using (var pan = ExtractPanFromTrack2(track2, false))
      {
        return GetMaskedPan(pan, maskChar, prelen, postlen);
      }
    }

    public static string GetMaskedPanFromTrack2(string track2, char maskChar, int prelen, int postlen)
    {
      return GetMaskedPan(ExtractPanFromTrack2(track2), maskChar, prelen, postlen);
    }

    /// <summary>
    /// Sources are tried in order: the state's PAN, the state's masked PAN, the event's Track2,
    /// then Track2Masked. If none is set, it returns null.
    /// </summary>
    public string GetMaskedPan(char maskChar, int prelen, int postlen)
    {
      if (_state != null)
      {
        var pan = _state.PAN;
        if (pan != null)
        {
          return GetMaskedPan(pan, maskChar, prelen, postlen);
        }
        var maskedPan = _state.PANMasked;
        if (maskedPan != null)
        {
          return GetMaskedPan(maskedPan, maskChar, prelen, postlen);
        }
      }

      if (_event.Track2 != null)
      {
        return GetMaskedPanFromTrack2(_event.Track2, maskChar, prelen, postlen);
      }
      if (_event.Track2Masked != null)
      {
        return GetMaskedPanFromTrack2(_event.Track2Masked, maskChar, prelen, postlen);
      }
      return null;
    }

    public string GetLanguageCode()
    {
      return _state.Language;
    }

    /// <summary>
    /// Takes the four characters after '='. The check requires at least four characters after it:
    /// with a length of 10, '=' at index 5 passes, but '=' at index 6 fails. A failure gives null
    /// or an exception, depending on nullIfUnavailable.
    /// </summary>
    public static string ExtractExpirationFromTrack2(SecretString track2, bool nullIfUnavailable)
    {
      var equalIndex = track2.IndexOf('=');
      if((equalIndex < 0) || (equalIndex > track2.Length - 5))
      {
        if (nullIfUnavailable)
        {
          return null;
        }
        throw new InvalidOperationException("No '=' found in track2");
      }
      return track2.Substring(equalIndex + 1, 4);
    }

    public static string ExtractExpirationFromTrack2(string track2)
    {
      var equalIndex = track2.IndexOf('=');
      if ((equalIndex < 0) || (equalIndex > track2.Length - 5))
      {
        throw new InvalidOperationException("No '=' found in track2");
      }
      return track2.Substring(equalIndex + 1, 4);
    }

    /// <summary>
    /// One empty state shared by every instance built without a payment state.
    /// </summary>
    private static readonly PaymentState _dummyState = new PaymentState();
    private readonly PaymentState _state;
    private readonly MsrOperationEventArgs _event;
  }
}
