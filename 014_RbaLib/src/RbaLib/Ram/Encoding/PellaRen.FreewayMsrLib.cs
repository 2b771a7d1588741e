/*
 * Converts text to and from a one-byte-per-code character set and builds the data payload for a
 * confirmation-screen command. Encoding passes the 28–127 range through as-is, folds many Latin,
 * Greek and Cyrillic lookalikes onto ASCII letters, and gives other letters their own bytes,
 * mostly at 0x80 and above. Anything unmatched is retried once on its compatibility decomposition
 * before falling back to '?'. Listed double letters and ligatures expand to two bytes. The screen
 * payload is a fixed header followed by length-prefixed strings, an optional scaled amount and an
 * optional currency-format tail. The public constructors all funnel through one static builder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RbaLib.Ram.Encoding
{
	internal class PrinterEncoding : System.Text.Encoding
	{
		/// <summary>
		/// Backing field for Encoder; stays null until Encoder is first read.
		/// </summary>
		public static System.Text.Encoding _encoder;
		public static System.Text.Encoding Encoder
		{
			get
			{
				// Lazily creates a single shared instance on first access; later reads return the
				// same object.
				if (_encoder == null)
				{
					_encoder = new PrinterEncoding();
				}
				return _encoder;
			}
		}

		/// <summary>
		/// Maps one char to exactly one byte. The normalized flag marks a recursive call on a
		/// decomposed char, which stops a second round of decomposition.
		/// </summary>
		private byte GetByte(char c, bool normalized = false)
		{
			// Codes 28–127 except 30 and 31 keep their value, since 0x20 + c - 0x20 is just c, so
			// 'A' (65) becomes 0x41. Chars 30 and 31 fall through. They have no case and decompose
			// to themselves, so they encode as 0x3F.
			if (c >= (char)28 && c <= (char)127 && c != (char)30 && c != (char)31)
			{
				return (byte)(0x20 + c - 0x20);
			}

			switch (c)
			{
				// Typographic dashes and quotes are folded onto their plain ASCII bytes.
				case '–': return 0x2D;
				case '’': return 0x60;
				case '“':
				case '„': return 0x22;
				// From here on, Latin variant letters such as small capitals, hooked and barred
				// forms are folded onto the plain ASCII letter of the same case.
				case 'ɐ':
				case 'ɑ':
				case 'ɒ':
				case 'ᶏ':
				case 'ⱥ': return 0x61;
				case 'Ⱥ':
				case 'ᴀ':
				case 'Ɑ':
				case 'Ɐ': return 0x41;
				case 'Ɓ':
				case 'Ƀ':
				case 'ʙ': return 0x42;
				case 'ᵬ':
				case 'ᶀ': return 0x62;
				case 'Ƈ':
				case 'Ȼ':
				case 'ᴄ': return 0x43;
				case 'ȼ':
				case 'ɕ': return 0x63;
				case 'Ð':
				case 'Ɖ':
				case 'Ɗ':
				case 'ᴅ': return 0x44;
				case 'D':
				case 'ð':
				case 'Ƌ':
				case 'ƌ':
				case 'ȡ':
				case 'ɖ':
				case 'ɗ':
				case 'ᵭ':
				case 'ᶁ':
				case 'ᶑ': return 0x64;
				case 'Ɛ':
				case 'Ɇ':
				case 'ᴇ': return 0x45;
				case 'Ə':
				case 'ǝ':
				case 'ɇ':
				case 'ə':
				case 'ɛ':
				case 'ᶒ':
				case 'ⱸ': return 0x65;
				case 'Ƒ':
				case 'ꜰ': return 0x46;
				case 'ƒ':
				case 'ᵮ':
				case 'ᶂ': return 0x66;
				case 'Ɠ':
				case 'Ǥ':
				case 'ɢ': return 0x47;
				case 'ǥ':
				case 'ɠ':
				case 'ᶃ': return 0x67;
				case 'ʜ':
				case 'Ⱨ': return 0x48;
				case 'ħ':
				case 'ɦ':
				case 'ʰ':
				case 'ẖ':
				case 'ⱨ': return 0x68;
				case 'Ɨ':
				case 'ɪ': return 0x49;
				case 'Ɩ':
				case 'ɨ':
				case 'ᶖ': return 0x69;
				case 'ȷ':
				case 'Ɉ':
				case 'ʄ':
				case 'ᴊ': return 0x4A;
				case 'ɉ':
				case 'ɟ':
				case 'ʝ': return 0x6A;
				case 'Ƙ':
				case 'ᴋ':
				case 'Ⱪ':
				case 'Ꝁ': return 0x4B;
				case 'ƙ':
				case 'ᶄ':
				case 'ⱪ':
				case 'ꝁ': return 0x6B;
				case 'Ŀ':
				case 'Ƚ':
				case 'ʟ':
				case 'Ⱡ':
				case 'Ɫ': return 0x4C;
				case 'ŀ':
				case 'ƚ':
				case 'ȴ':
				case 'ɫ':
				case 'ɬ':
				case 'ɭ':
				case 'ᶅ':
				case 'ⱡ': return 0x6C;
				case 'Ɱ': return 0x4D;
				case 'ɱ':
				case 'ᴍ':
				case 'ᵯ':
				case 'ᶆ': return 0x6D;
				case 'ɴ': return 0x4E;
				case 'ƞ':
				case 'Ƞ':
				case 'ȵ':
				case 'ɲ':
				case 'ɳ':
				case 'ᵰ':
				case 'ᶇ': return 0x6E;
				case '°': return 0x6F;
				case 'ᴏ':
				case 'ⱺ': return 0x4F;
				case 'Ƥ':
				case 'Ƿ':
				case 'ᴘ':
				case 'Ᵽ': return 0x50;
				case 'ƥ':
				case 'ƿ':
				case 'ᵱ':
				case 'ᵽ':
				case 'ᶈ':
				case 'ṗ': return 0x70;
				case 'Ƣ':
				case 'Ɋ': return 0x51;
				case 'ƣ':
				case 'ɋ':
				case 'ʠ': return 0x71;
				case 'Ɍ':
				case 'ʀ':
				case 'Ɽ':
				case 'Ꝛ': return 0x52;
				case 'ɍ':
				case 'ɼ':
				case 'ɽ':
				case 'ɾ':
				case 'ᵲ':
				case 'ᵳ':
				case 'ᶉ':
				case 'ꝛ': return 0x72;
				case 'ꜱ': return 0x53;
				case 'ȿ':
				case 'ʂ':
				case 'ᵴ':
				case 'ᶊ': return 0x73;
				case 'Ŧ':
				case 'Ƭ':
				case 'Ʈ':
				case 'Ⱦ':
				case 'ᴛ': return 0x54;
				case 'ŧ':
				case 'ƫ':
				case 'ƭ':
				case 'ȶ':
				case 'ʈ':
				case 'ᵵ':
				case 'ẗ':
				case 'ⱦ': return 0x74;
				case 'Ʊ':
				case 'Ʋ':
				case 'Ʉ':
				case 'ᴜ': return 0x55;
				case 'ʉ':
				case 'ʊ':
				case 'ᵾ': return 0x75;
				case 'ʋ':
				case 'ᴠ':
				case 'ᶌ':
				case 'ⱱ':
				case 'ⱴ': return 0x76;
				case 'Ⱳ': return 0x57;
				case 'ᴡ':
				case 'ⱳ': return 0x77;
				case 'ᶍ': return 0x78;
				case 'Ƴ':
				case 'Ɏ':
				case 'ʏ': return 0x59;
				case 'ƴ':
				case 'ɏ': return 0x79;
				case 'Ȥ':
				case 'ᴢ':
				case 'Ⱬ': return 0x5A;
				case 'ƶ':
				case 'ȥ':
				case 'ɀ':
				case 'ʐ':
				case 'ʑ':
				case 'ᵶ':
				case 'ᶎ':
				case 'ⱬ': return 0x7A;
				// Cyrillic letters that look like Latin ones reuse the Latin bytes. П and Ф share
				// 0x16 and 0x18 with Greek Π and Φ further down.
				case 'е': return 0x45;
				case 'Е': return 0x45;
				case 'р': return 0x50;
				case 'Р': return 0x50;
				case 'Т':
				case 'т': return 0x54;
				case 'о': return 0x4F;
				case 'П':
				case 'п': return 0x16;
				case 'а': return 0x41;
				case 'с': return 0x43;
				case 'Ф':
				case 'ф': return 0x18;
				case 'О': return 0x4F;
				case 'А': return 0x41;
				case 'С': return 0x43;
				case 'К':
				case 'к': return 0x4B;
				case 'Х':
				case 'х': return 0x58;
				case 'В':
				case 'в': return 0x42;
				case 'Н':
				case 'н': return 0x48;
				case 'М':
				case 'м': return 0x4D;
				case 'š': return 0x73;
				case 'ž': return 0x7A;
				case 'Ċ': return 0x43;
				case 'Ġ': return 0x47;
				case 'Ħ': return 0x48;
				case 'Ż': return 0x5A;
				case 'ċ': return 0x63;
				case 'ġ': return 0x67;
				case 'ż': return 0x7A;
				case 'Č': return 0x43;
				case 'Ď': return 0x44;
				case 'Ĺ': return 0x4C;
				case 'Ľ': return 0x4C;
				case 'Ň': return 0x4E;
				case 'Ŕ': return 0x52;
				case 'Š': return 0x53;
				case 'Ť': return 0x54;
				case 'Ž': return 0x5A;
				case 'č': return 0x63;
				case 'ď': return 0x64;
				case 'ĺ': return 0x6C;
				case 'ľ': return 0x6C;
				case 'ň': return 0x6E;
				case 'ŕ': return 0x72;
				case 'ť': return 0x74;
				case 'Ć': return 0x43;
				case 'Đ': return 0x44;
				case 'ć': return 0x63;
				case 'đ': return 0x64;
				case 'Ą': return 0x41;
				case 'Ę': return 0x45;
				case 'Ł': return 0x4C;
				case 'Ń': return 0x4E;
				case 'Ś': return 0x53;
				case 'Ź': return 0x5A;
				case 'ą': return 0x61;
				case 'ę': return 0x65;
				case 'ł': return 0x6C;
				case 'ń': return 0x6E;
				case 'ś': return 0x73;
				case 'ź': return 0x7A;
				case 'Ő': return 0x4F;
				case 'Ű': return 0x55;
				case 'ő': return 0x6F;
				case 'ű': return 0x75;
				case 'Ė': return 0x45;
				case 'Į': return 0x49;
				case 'Ų': return 0x55;
				case 'Ū': return 0x55;
				case 'ė': return 0x65;
				case 'į': return 0x69;
				case 'ų': return 0x75;
				case 'ū': return 0x75;
				// Greek letters with Latin lookalikes map to the uppercase Latin byte even in
				// lowercase, so σ, ς and Σ all give 0x53.
				case 'Σ': return 0x53;
				case 'ς':
				case 'σ': return 0x53;
				case 'Α': return 0x41;
				case 'α': return 0x41;
				case 'Β': return 0x42;
				case 'β': return 0x42;
				case 'Ε': return 0x45;
				case 'ε': return 0x45;
				case 'Ζ': return 0x5A;
				case 'ζ': return 0x5A;
				case 'Η': return 0x48;
				case 'η': return 0x48;
				case 'Ι': return 0x49;
				case 'ί':
				case 'ι': return 0x49;
				case 'Κ': return 0x4B;
				case 'κ': return 0x4B;
				case 'Μ': return 0x4D;
				case 'μ': return 0x4D;
				case 'Ν': return 0x4E;
				case 'ν': return 0x4E;
				case 'Ω': return 0x4F;
				case 'ο': return 0x4F;
				case 'Ο': return 0x4F;
				case 'ω': return 0x4F;
				case 'Ρ': return 0x50;
				case 'ρ': return 0x50;
				case 'Τ': return 0x54;
				case 'τ': return 0x54;
				case 'Υ': return 0x59;
				case 'υ': return 0x59;
				case 'χ': return 0x58;
				case 'Χ': return 0x58;
				case 'Ă': return 0x41;
				case 'Ș': return 0x53;
				case 'Ţ':
				case 'Ț': return 0x54;
				case 'ă': return 0x61;
				case 'ţ':
				case 'ț': return 0x74;
				// Line feed and carriage return are the only codes below 28 that keep their own
				// value.
				case '\n': return 10;
				case '\r': return 13;
				// Greek letters with no Latin lookalike get bytes below 0x20, which GetChar
				// decodes back to the uppercase Greek letter.
				case 'Γ': return 0x11;
				case 'γ': return 0x11;
				case 'Δ': return 0x12;
				case 'δ': return 0x12;
				case 'Ɵ':
				case 'ɵ':
				case 'Θ':
				case 'θ': return 0x13;
				case 'Ʌ': return 0x14;
				case 'ʌ': return 0x14;
				case 'Λ': return 0x14;
				case 'λ': return 0x14;
				case 'Ξ': return 0x15;
				case 'ξ': return 0x15;
				case 'Π': return 0x16;
				case 'π': return 0x16;
				case '∏': return 0x16;
				case 'Φ': return 0x18;
				case 'φ': return 0x18;
				case 'Ͼ': return 0x1E;
				case 'Ͽ': return 0x1F;
				// Accented and other non-ASCII letters take bytes from 0x80 up. Several chars
				// share a byte here (Æ, Ǽ, ᴁ and ᴭ all give 0x82), so decoding returns only the
				// one listed in GetChar.
				case 'ü': return 0x80;
				case 'Ƶ': return 0x81;
				case 'Æ': return 0x82;
				case 'Ǽ': return 0x82;
				case 'ᴁ': return 0x82;
				case 'ᴭ': return 0x82;
				case 'Ø': return 0x83;
				case 'Ȧ': return 0x84;
				case 'Œ': return 0x85;
				case 'Ñ': return 0x86;
				case 'æ': return 0x87;
				case 'ᴂ': return 0x87;
				case 'ø': return 0x88;
				case 'ȧ': return 0x89;
				case 'œ': return 0x8A;
				case 'ñ': return 0x8B;
				case 'Ç': return 0x8C;
				case 'é': return 0x8D;
				case 'â': return 0x8E;
				case 'ä': return 0x8F;
				case 'à': return 0x90;
				case 'å': return 0x91;
				case 'ç': return 0x92;
				case 'ê': return 0x93;
				case 'ë': return 0x94;
				case 'ё': return 0x94;
				case 'è': return 0x95;
				case 'ï': return 0x96;
				case 'î': return 0x97;
				case 'ì': return 0x98;
				case 'Ä': return 0x99;
				case 'Å': return 0x9A;
				case 'É': return 0x9B;
				case 'ô': return 0x9C;
				case 'ö': return 0x9D;
				case 'ò': return 0x9E;
				case 'û': return 0x9F;
				case 'ù': return 0xA0;
				case 'ÿ': return 0xA1;
				case 'Ÿ': return 0xA1;
				case 'Ö': return 0xA2;
				case 'Ü': return 0xA3;
				case '£': return 0xA4;
				case 'á': return 0xA5;
				case 'í': return 0xA6;
				case 'ó': return 0xA7;
				case 'ú': return 0xA8;
				case '¿': return 0xA9;
				case '¡': return 0xAA;
				case 'Á': return 0xAB;
				case 'Â': return 0xAC;
				case 'À': return 0xAD;
				case '¢': return 0xAE;
				case '¥': return 0xAF;
				case 'ã': return 0xB0;
				case 'Ã': return 0xB1;
				case 'Ê': return 0xB2;
				case 'Ë': return 0xB3;
				case 'Ё': return 0xB3;
				case 'È': return 0xB4;
				case 'ı': return 0xB5;
				case 'ɩ': return 0xB5;
				case 'ᵻ': return 0xB5;
				case 'Í': return 0xB6;
				case 'Î': return 0xB7;
				case 'Ï': return 0xB8;
				case 'Ì': return 0xB9;
				case 'Ó': return 0xBA;
				case 'ß': return 0xBB;
				case 'ẞ': return 0xBB;
				case 'Ô': return 0xBC;
				case 'Ò': return 0xBD;
				case 'Õ': return 0xBE;
				case 'Ú': return 0xBF;
				case 'Û': return 0xC0;
				case 'Ù': return 0xC1;
				case 'ý': return 0xC2;
				case 'Ý': return 0xC3;
				case '§': return 0xC4;
				case 'ğ': return 0xC5;
				case 'Ğ': return 0xC6;
				case 'İ': return 0xC7;
				case 'Ş': return 0xC8;
				case 'ş': return 0xC9;
				case 'ș': return 0xC9;
				// Several Latin b-variants share 0xCA with Cyrillic Б, so they do not fold to
				// ASCII 'b'.
				case 'ƀ':
				case 'Ƃ':
				case 'ƃ':
				case 'ɓ':
				case 'Б':
				case 'б': return 0xCA;
				case 'Г':
				case 'г': return 0xCB;
				case 'Д':
				case 'д': return 0xCC;
				case 'Ж':
				case 'ж': return 0xCD;
				case 'З':
				case 'з': return 0xCE;
				case 'И':
				case 'и': return 0xCF;
				case 'Й':
				case 'й': return 0xD0;
				case 'Л':
				case 'л': return 0xD1;
				case 'У':
				case 'у': return 0xD2;
				case 'Ц':
				case 'ц': return 0xd3;
				case 'ᶙ': return 0xd3;
				case 'Ч':
				case 'ч': return 0xD4;
				case 'Ш':
				case 'ш': return 0xd5;
				case 'Щ':
				case 'щ': return 0xd6;
				case 'Ъ':
				case 'ъ': return 0xD7;
				case 'Ы':
				case 'ы': return 0xD8;
				case 'Ь':
				case 'ь': return 0xD9;
				case 'Э':
				case 'э': return 0xDA;
				case 'Ю':
				case 'ю': return 0xDB;
				case 'Я':
				case 'я': return 0xDC;
				// Hebrew letters and several presentation forms take the top of the byte range.
				// Some presentation forms share a letter's byte, and some have a byte of their
				// own.
				case 'א': return 0xDD;
				case 'ב':
				case '\uFB31': return 0xDE;
				case '€': return 0xdf;
				case 'ג': return 0xE0;
				case '\uFB32': return 0xE1;
				case 'ד':
				case 'ך': return 0xE2;
				case '\uFB33': return 0xE3;
				case 'ה': return 0xE4;
				case 'ו':
				case '\uFB35':
				case '\uFB4B': return 0xE5;
				case 'ז': return 0xE6;
				case 'ח': return 0xE7;
				case 'ט': return 0xE8;
				case 'י': return 0xE9;
				case 'כ': return 0xEA;
				case '\uFB3B': return 0xEB;
				case 'ℸ': return 0xEC;
				case 'ל': return 0xED;
				case 'מ': return 0xEE;
				case 'ם': return 0xEF;
				case 'נ': return 0xF0;
				case 'ן': return 0xF1;
				case 'ס': return 0xF2;
				case 'ע': return 0xF3;
				case 'פ': return 0xF4;
				case '\uFB44': return 0xF5;
				case 'ף': return 0xF6;
				case 'צ': return 0xF7;
				case 'ץ': return 0xF8;
				case 'ק': return 0xF9;
				case 'ר': return 0xFA;
				case 'ש':
				case '\uFB2B': return 0xFB;
				case '\uFB2A': return 0xFC;
				case 'ת': return 0xFD;
				case '\uFB4A': return 0xFE;
				case '∅': return 0xFF;
			}

			// Fallback for chars missing from the table. It only runs on the first call and never
			// for a lone surrogate half, which cannot be normalized on its own.
			if (!normalized && !char.IsSurrogate(c))
			{
				//we didn't find a supported char, so try decomposing it and see if we have a combination we can use
				var src = new String(new Char[] { c });
				int validChars = 0;
				Char validChar = '?';
				// NFKD splits a char into base characters plus combining marks. For example, 'Ā'
				// becomes 'A' plus a combining macron.
				var normalizedString = src.Normalize(NormalizationForm.FormKD);
				foreach (var cc in normalizedString)
				{
					// Combining marks are dropped from the count. Only spacing characters are
					// counted, and the last one is kept.
					if (CharUnicodeInfo.GetUnicodeCategory(cc) != UnicodeCategory.NonSpacingMark)
					{
						++validChars;
						validChar = cc;
					}
				}
				// Exactly one spacing character is required. In the 'Ā' example this is 'A', which
				// is re-encoded to 0x41. Zero or several characters (e.g. '½' decomposing to
				// three) fall through to '?'.
				if (validChars == 1)
				{
					// normalized: true makes the nested call skip this block, so recursion is at
					// most one level deep.
					return GetByte(c: validChar, normalized: true);
				}
			}

			return 0x3f;    //unknown char
		}

		/// <summary>
		/// Reverse of GetByte for a single byte. Codes 0x1C–0x7F except 0x1E and 0x1F come back
		/// unchanged, and each other listed byte yields one fixed char. Round trips are lossy for
		/// folded input: 'ǝ' encodes to 0x65 and decodes as 'e'.
		/// </summary>
		private char GetChar(byte c)
		{
			if (c >= 0x1C && c <= 0x7F && c != 0x1E && c != 0x1F)
			{
				return (char)(0x20 + c - 0x20);
			}

			switch (c)
			{
				case 10: return '\n';
				case 13: return '\r';
				case 0x11: return 'Γ';
				case 0x12: return 'Δ';
				case 0x13: return 'Θ';
				case 0x14: return 'Λ';
				case 0x15: return 'Ξ';
				case 0x16: return 'Π';
				case 0x18: return 'Φ';
				case 0x1E: return 'Ͼ';
				case 0x1F: return 'Ͽ';
				case 0x80: return 'ü';
				case 0x81: return 'Ƶ';
				case 0x82: return 'Æ';
				case 0x83: return 'Ø';
				case 0x84: return 'Ȧ';
				case 0x85: return 'Œ';
				case 0x86: return 'Ñ';
				case 0x87: return 'æ';
				case 0x88: return 'ø';
				case 0x89: return 'ȧ';
				case 0x8A: return 'œ';
				case 0x8B: return 'ñ';
				case 0x8C: return 'Ç';
				case 0x8D: return 'é';
				case 0x8E: return 'â';
				case 0x8F: return 'ä';
				case 0x90: return 'à';
				case 0x91: return 'å';
				case 0x92: return 'ç';
				case 0x93: return 'ê';
				case 0x94: return 'ë';
				case 0x95: return 'è';
				case 0x96: return 'ï';
				case 0x97: return 'î';
				case 0x98: return 'ì';
				case 0x99: return 'Ä';
				case 0x9A: return 'Å';
				case 0x9B: return 'É';
				case 0x9C: return 'ô';
				case 0x9D: return 'ö';
				case 0x9E: return 'ò';
				case 0x9F: return 'û';
				case 0xA0: return 'ù';
				case 0xA1: return 'ÿ';
				case 0xA2: return 'Ö';
				case 0xA3: return 'Ü';
				case 0xA4: return '£';
				case 0xA5: return 'á';
				case 0xA6: return 'í';
				case 0xA7: return 'ó';
				case 0xA8: return 'ú';
				case 0xA9: return '¿';
				case 0xAA: return '¡';
				case 0xAB: return 'Á';
				case 0xAC: return 'Â';
				case 0xAD: return 'À';
				case 0xAE: return '¢';
				case 0xAF: return '¥';
				case 0xB0: return 'ã';
				case 0xB1: return 'Ã';
				case 0xB2: return 'Ê';
				case 0xB3: return 'Ë';
				case 0xB4: return 'È';
				case 0xB5: return 'ı';
				case 0xB6: return 'Í';
				case 0xB7: return 'Î';
				case 0xB8: return 'Ï';
				case 0xB9: return 'Ì';
				case 0xBA: return 'Ó';
				case 0xBB: return 'ß';
				case 0xBC: return 'Ô';
				case 0xBD: return 'Ò';
				case 0xBE: return 'Õ';
				case 0xBF: return 'Ú';
				case 0xC0: return 'Û';
				case 0xC1: return 'Ù';
				case 0xC2: return 'ý';
				case 0xC3: return 'Ý';
				case 0xC4: return '§';
				case 0xC5: return 'ğ';
				case 0xC6: return 'Ğ';
				case 0xC7: return 'İ';
				case 0xC8: return 'Ş';
				case 0xC9: return 'ş';
				case 0xCA: return 'Б';
				case 0xCB: return 'Г';
				case 0xCC: return 'Д';
				case 0xCD: return 'Ж';
				case 0xCE: return 'З';
				case 0xCF: return 'И';
				case 0xD0: return 'Й';
				case 0xD1: return 'Л';
				case 0xD2: return 'У';
				case 0xd3: return 'Ц';
				case 0xD4: return 'Ч';
				case 0xd5: return 'Ш';
				case 0xd6: return 'Щ';
				case 0xD7: return 'Ъ';
				case 0xD8: return 'Ы';
				case 0xD9: return 'Ь';
				case 0xDA: return 'Э';
				case 0xDB: return 'Ю';
				case 0xDC: return 'Я';
				case 0xDD: return 'א';
				case 0xDE: return 'ב';
				case 0xdf: return '€';
				case 0xE0: return 'ג';
				case 0xE1: return '\uFB32';
				case 0xE2: return 'ד';
				case 0xE3: return '\uFB33';
				case 0xE4: return 'ה';
				case 0xE5: return 'ו';
				case 0xE6: return 'ז';
				case 0xE7: return 'ח';
				case 0xE8: return 'ט';
				case 0xE9: return 'י';
				case 0xEA: return 'כ';
				case 0xEB: return '\uFB3B';
				case 0xEC: return 'ℸ';
				case 0xED: return 'ל';
				case 0xEE: return 'מ';
				case 0xEF: return 'ם';
				case 0xF0: return 'נ';
				case 0xF1: return 'ן';
				case 0xF2: return 'ס';
				case 0xF3: return 'ע';
				case 0xF4: return 'פ';
				case 0xF5: return '\uFB44';
				case 0xF6: return 'ף';
				case 0xF7: return 'צ';
				case 0xF8: return 'ץ';
				case 0xF9: return 'ק';
				case 0xFA: return 'ר';
				case 0xFB: return 'ש';
				case 0xFC: return '\uFB2A';
				case 0xFD: return 'ת';
				case 0xFE: return '\uFB4A';
				case 0xFf: return '∅';
			}
			// Bytes with no mapping (for example 0x00 or 0x17) decode as '?'.
			return '?';
		}

		/// <summary>
		/// Chars that GetBytes splits through NFKD into separate letters, e.g. 'ǆ' into 'd', 'z'
		/// and a dropped caron, giving 0x64 0x7A. GetByteCount counts each of these as two bytes,
		/// so each entry must decompose to exactly two non-mark characters.
		/// </summary>
		private static readonly HashSet<char> _supportedDoubles = new HashSet<char>() { 'Ǆ', 'ǅ', 'ǆ', 'Ǳ', 'ǲ', 'ǳ', 'Ĳ', 'ĳ', 'ﬁ', 'ﬀ', 'ﬂ', 'Ǌ', 'ǋ', 'ǌ', 'Ǉ', 'ǈ', 'ǉ' };
		/// <summary>
		/// Chars replaced by a fixed byte pair instead of a decomposition. Every entry is two bytes
		/// long, which matches the single extra byte GetByteCount adds for them.
		/// </summary>
		private static readonly Dictionary<Char, byte[]> _supportedLigatures = new Dictionary<char, byte[]>()
		{
			{'Ψ', new byte[]{ 0x50, 0x53 } },
			{'ψ', new byte[]{ 0x50, 0x53} },
			{'Þ', new byte[]{ 0x74, 0x68} },
			{'þ', new byte[]{ 0x74, 0x68} },
			{'№', new byte[]{ 0x4E, 0x6F} },
			{'ȸ', new byte[]{ 0x64, 0x62} },
			{'ȹ', new byte[]{ 0x71, 0x70} },
			{'ᴔ', new byte[]{ 0x65, 0x6F} },
			{'ᵫ', new byte[]{ 0x75, 0x65} },
			{'ȣ', new byte[]{ 0x4F, 0x75} },
			{'Ȣ', new byte[]{ 0x6F, 0x75} },
		};

		/// <summary>
		/// Writes one or two bytes per char and returns the number written. The caller must size
		/// bytes from byteIndex using GetByteCount or GetMaxByteCount, because nothing here checks
		/// capacity. Doubles are tested before ligatures, and only then does the single-byte table
		/// apply. For example, "ﬁx" writes 0x66 0x69 0x78 and returns 3.
		/// </summary>
		public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex)
		{
			int newByteIndex = byteIndex;
			for (int i = charIndex; i < charIndex + charCount; i++)
			{
				if (_supportedDoubles.Contains(chars[i]))
				{
					var str = new String(new Char[] { chars[i] });
					var normalizedString = str.Normalize(NormalizationForm.FormKD);
					for (int j = 0; j < normalizedString.Length; ++j)
					{
						char cc = normalizedString[j];
						if (CharUnicodeInfo.GetUnicodeCategory(cc) != UnicodeCategory.NonSpacingMark)
						{
							// Each decomposed piece goes through the full GetByte path, including
							// its own fallback, since normalized is left false.
							bytes[newByteIndex] = GetByte(cc);
							++newByteIndex;
						}
					}
				}
				else if (_supportedLigatures.ContainsKey(chars[i]))
				{
					foreach (var b in _supportedLigatures[chars[i]])
					{
						bytes[newByteIndex] = b;
						++newByteIndex;
					}
				}
				else
				{
					bytes[newByteIndex] = GetByte(chars[i]);
					++newByteIndex;
				}
			}

			return newByteIndex - byteIndex;
		}

		/// <summary>
		/// Decodes one char per byte by writing chars[i] at the same index i as bytes[i]. That
		/// shared index is why the two start positions must match.
		/// </summary>
		public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
		{
			if (byteIndex != charIndex)
				throw new ArgumentException("CharIndex and ByteIndex must be equal for single width character sets");

			for (int i = byteIndex; i < byteIndex + byteCount; i++)
			{
				chars[i] = GetChar(bytes[i]);
			}

			return byteCount;
		}

		/// <summary>
		/// Starts from one byte per char and adds one for each double or ligature. For example,
		/// "№5" gives 2 + 1 = 3, matching the 0x4E 0x6F 0x35 that GetBytes writes.
		/// </summary>
		public override int GetByteCount(char[] chars, int index, int count)
		{
			int length = count;
			for (int i = index; i < index + count; i++)
			{
				if (_supportedDoubles.Contains(chars[i]) || _supportedLigatures.ContainsKey(chars[i]))
					++length;
			}

			return length;
		}

		public override int GetCharCount(byte[] bytes, int index, int count)
		{
			return count;
		}

		/// <summary>
		/// No char expands to more than two bytes, so twice the char count is an upper bound.
		/// </summary>
		public override int GetMaxByteCount(int charCount)
		{
			return charCount * 2;
		}

		/// <summary>
		/// Decoding never produces more than one char per byte.
		/// </summary>
		public override int GetMaxCharCount(int byteCount)
		{
			return byteCount;
		}
	}
}

namespace RbaLib.RamMsrDevice.Command.UI
{
	/// <summary>
	/// Base for UI screen commands. Every subclass is sent with the fixed class byte 0x0F and p1 of
	/// 0, and passes in its own instruction byte and payload.
	/// </summary>
	internal abstract class UIScreen : RamLib.RamMsrDevice.RamCommand
	{
		/// <summary>
		/// The value is written as the last byte of the command header.
		/// </summary>
		internal enum ScreenType
		{
			Cashback = 0x06,
			AmountPinpadConfirmation = 18,
			TipEntryPinpadConfirmation = 19,
			TotalAmountPinpadConfirmation = 20,

			CustomerToEnterTipAmountPinpad = 21, // 0x15
			CustomerToEnterPinPinpad = 22, //0x16
		}

		/// <summary>
		/// Requested DCC screen values. The DCC header builder may swap in a different version
		/// depending on device compatibility.
		/// </summary>
		internal enum DccScreenType
		{
			DCCFirstPinpadDCCSelection = 11,
			DCCFinalPinpadDCCSelection = 12,
			DCCFirstPinpadDCCSelectionV2 = 13,
			DCCFirstPinpadDCCSelectionV3 = 18,
		}

		internal UIScreen(byte ins, byte[] data) : base(
			cla: uiCLA,
			p1: (byte)0,
			ins: ins,
			data: data)
		{ }

		//static UI prompt cla
		internal const byte uiCLA = 0x0F;

		/// <summary>
		/// Builds the 7-byte header: title, the first two chars of the language code as bytes, a
		/// flag that is 0 when cancellable and 1 when not, the timeout high byte then low byte, and
		/// the screen type. A language code shorter than two chars throws. For example, a timeout
		/// of 300 (0x012C) is written as 0x01 0x2C.
		/// </summary>
		internal static System.Collections.Generic.List<byte> GetCommandHeader(Title title, string langCode_iso639, bool cancellable, ushort timeout, ScreenType screenType, RamLib.RamMsrDevice.Compatibility compatibility)
		{
			return new List<byte>()
			{
				(byte) title,
				(byte) langCode_iso639[0],
				(byte) langCode_iso639[1],
				(byte) (cancellable ? 0 : 1),
				(byte) (timeout >> 8),
				(byte) timeout,
				(byte) screenType,
			};
		}

		/// <summary>
		/// Same first six bytes as the other overload. The screen-type byte is chosen from what the
		/// device reports it supports.
		/// </summary>
		internal static List<byte> GetCommandHeader(
			Title title,
			string langCode_iso639,
			bool cancellable,
			ushort timeout,
			DccScreenType dccScreenType,
			RamLib.RamMsrDevice.Compatibility compatibility)
		{
			var bytes = new List<byte>()
			{
				(byte) title,
				(byte) langCode_iso639[0],
				(byte) langCode_iso639[1],
			};
			// Cancellable
			bytes.Add((byte) (cancellable ? 0 : 1));
			// Timeout
			bytes.Add((byte) (timeout >> 8));
			bytes.Add((byte) timeout);
			//Pick the DCC screen version the device supports
			if (compatibility.SupportsDccConfirmationV3 &&
				dccScreenType != DccScreenType.DCCFinalPinpadDCCSelection)
			{
				dccScreenType = DccScreenType.DCCFirstPinpadDCCSelectionV3;
			}
			else if (!compatibility.SupportsDccConfirmationV2 &&
				dccScreenType == DccScreenType.DCCFirstPinpadDCCSelectionV2)
			{
				dccScreenType = DccScreenType.DCCFirstPinpadDCCSelection;
			}
			bytes.Add((byte)dccScreenType);
			return bytes;
		}

		/// <summary>
		/// Appends the amount, currency code and exponent, or nothing at all when the currency code
		/// is null or empty. In that case the amount is dropped as well.
		/// </summary>
		internal static void AppendAmount(List<byte> bytes, decimal amount, string currencyCode_iso4217, ushort currencyExponent)
		{
			if (string.IsNullOrEmpty(currencyCode_iso4217))
				return;

			// Scales to minor units and truncates toward zero. For example, 12.34 with exponent 2
			// becomes 1234. The explicit decimal-to-int conversion throws OverflowException when
			// the scaled value is out of int range.
			var am = (int)(amount * (decimal)Math.Pow(10d, currencyExponent));
			// Written big-endian over four bytes: 1234 gives 0x00 0x00 0x04 0xD2.
			bytes.Add((byte)(am >> 24));
			bytes.Add((byte)(am >> 16));
			bytes.Add((byte)(am >> 8));
			bytes.Add((byte)am);
			// The code is left-padded with '0' to four chars before conversion, so "840" becomes
			// "0840". A code longer than four chars is not shortened.
			bytes.AddRange(RamLib.RamUtil.StringToByteArray(currencyCode_iso4217.PadLeft(4, '0')));
			bytes.Add((byte)currencyExponent);
		}

		/// <summary>
		/// Appends a one-byte length followed by the ASCII bytes. The length is cast to byte, so
		/// strings over 255 chars wrap the prefix. A null value throws, and non-ASCII chars are
		/// encoded as '?'.
		/// </summary>
		internal static void AppendString(List<byte> bytes, string value)
		{
			bytes.Add((byte)value.Length);
			if (value.Length > 0)
				bytes.AddRange(Encoding.ASCII.GetBytes(value));
		}

		/// <summary>
		/// With None nothing is appended. Otherwise the format byte is appended, followed by a
		/// country-code byte only for UseCountryCode. That byte keeps just the low 8 bits of the
		/// code, so 840 (0x348) is sent as 0x48.
		/// </summary>
		internal static void AppendCurrencyFormat(List<byte> bytes, CurrencyFormatting format, ushort countryCode_iso3166)
		{
			if (format != CurrencyFormatting.None)
			{
				bytes.Add((byte)format);
				if (format == CurrencyFormatting.UseCountryCode)
					bytes.Add((byte)countryCode_iso3166);
			}
		}
	}
	/// <summary>
	/// Confirmation screen command. Each public constructor fills in defaults and forwards to the
	/// fullest one, which builds the payload via GetDataBytes and hands it to the private
	/// constructor.
	/// </summary>
	internal class ConfirmationPrompt : UIScreen
	{
		/// <summary>
		/// Uses a zero amount and an empty currency code, so AppendAmount writes nothing and the
		/// payload ends after the two strings.
		/// </summary>
		internal ConfirmationPrompt(
			Title title,
			string langCode_iso639,
			bool cancellable,
			ushort timeout,
			ScreenType screenType,
			string phoneNumber,
			string gratuity_name,
			RamLib.RamMsrDevice.Compatibility compatibility) : this(title, langCode_iso639, cancellable, timeout, screenType, phoneNumber, gratuity_name, decimal.Zero, string.Empty, 0, compatibility)
		{ }

		/// <summary>
		/// Uses CurrencyFormatting.None, so no format bytes follow the amount.
		/// </summary>
		internal ConfirmationPrompt(
			Title title,
			string langCode_iso639,
			bool cancellable,
			ushort timeout,
			ScreenType screenType,
			string phoneNumber,
			string gratuity_name,
			decimal amount,
			string amount_currencyCode_iso4217,
			ushort currencyExponent,
			RamLib.RamMsrDevice.Compatibility compatibility) : this(title, langCode_iso639, cancellable, timeout, screenType, phoneNumber, gratuity_name, amount, amount_currencyCode_iso4217, currencyExponent, CurrencyFormatting.None, 0, compatibility)
		{ }

		internal ConfirmationPrompt(
			Title title,
			string langCode_iso639,
			bool cancellable,
			ushort timeout,
			ScreenType screenType,
			string phoneNumber,
			string gratuity_name,
			decimal amount,
			string amount_currencyCode_iso4217,
			ushort currencyExponent,
			CurrencyFormatting currencyFormatting,
			ushort countryCode_iso3166,
			RamLib.RamMsrDevice.Compatibility compatibility) : this(GetDataBytes(title, langCode_iso639, cancellable, timeout, screenType, phoneNumber, gratuity_name, amount, amount_currencyCode_iso4217, currencyExponent, currencyFormatting, countryCode_iso3166, compatibility))
		{ }

		/// <summary>
		/// Assembles the payload in the fixed order the screen expects: header, phone number,
		/// gratuity name, amount block, then currency-format block. Both strings must be non-null.
		/// </summary>
		private static byte[] GetDataBytes(
			Title title,
			string langCode_iso639,
			bool cancellable,
			ushort timeout,
			ScreenType screenType,
			string phoneNumber,
			string gratuity_name,
			decimal amount,
			string amount_currencyCode_iso4217,
			ushort currencyExponent,
			CurrencyFormatting currencyFormatting,
			ushort countryCode_iso3166,
			RamLib.RamMsrDevice.Compatibility compatibility)
		{
			var bytes = GetCommandHeader(title, langCode_iso639, cancellable, timeout, screenType, compatibility);
			AppendString(bytes, phoneNumber);
			AppendString(bytes, gratuity_name);
			AppendAmount(bytes, amount, amount_currencyCode_iso4217, currencyExponent);
			AppendCurrencyFormat(bytes, currencyFormatting, countryCode_iso3166);
			return bytes.ToArray();
		}

		/// <summary>
		/// Sends the command with instruction byte 0 and the prebuilt payload.
		/// </summary>
		private ConfirmationPrompt(byte[] data) : base(0, data)
		{ }
	}
}
