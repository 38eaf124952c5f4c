using System.Collections.Generic;
using System.Text;

namespace Cynono.Kannada
{
    /// <summary>
    /// What a conversion produced. Text is a field, not a property, because Installer.Check
    /// reads it with GetField.
    /// </summary>
    public class Conversion
    {
        public string Text;
    }

    /// <summary>
    /// Converts Kannada Unicode text to the codes of the Nudi Akshar-01 font, which stores
    /// Kannada as Latin-1 characters and draws them as Kannada letters.
    /// </summary>
    public static class Engine
    {
        private const char Halant = '\u0CCD';
        private const char Ra = '\u0CB0';
        // Written after a whole syllable for a ರ್ that stands before its consonant.
        private const string Arkavattu = "\u00F0";

        // Vowels, the anusvara and the visarga, each written on its own.
        private static readonly Dictionary<char, string> Letters = Table(
            "ಅC ಆD ಇE ಈF ಉG ಊH ಋIÄ ಎJ ಏK ಐL ಒM ಓN ಔO ಂA ಃB".Split(' '));

        // The glyph written for ್ + consonant after the first consonant of a syllable (the ottu).
        private static readonly Dictionary<char, string> Ottus = Table(
            "ಕÌ ಖÍ ಗÎ ಘÏ ಚÑ ಛÒ ಜÓ ಝÔ ಞÕ ಟÖ ಠ× ಡØ ಢÙ ಣÚ ತÛ ಥÜ ದÝ ಧÞ ನß ಪà ಫá ಬâ ಭã ಮä ಯå ರæ ಲè ವé ಶê ಷë ಸì ಹí ಳî".Split(' '));

        // For each vowel sign: the index of the form it takes in Rows, then the character, if any,
        // that is written after the ottus. ೀ ೃ ೇ ೈ ೋ are written as another sign's form plus
        // that character, so the rows need not hold them.
        private static readonly Dictionary<char, string> Signs = Table(
            "ಾ2 ಿ3 ೀ3Ã ು4 ೂ5 ೃ1È ೆ6 ೇ6Ã ೈ6Ê ೊ7 ೋ7Ã ೌ8".Split(' '));

        // Each consonant, then its forms: with ್, plain, then with ಾ ಿ ು ೂ ೆ ೊ ೌ.
        private static readonly Dictionary<char, string[]> Rows = new Dictionary<char, string[]>();

        static Engine()
        {
            foreach (string row in new[] {
                "ಕ Pï PÀ PÁ Q PÀÄ PÀÆ PÉ PÉÆ PË",
                "ಖ Sï R SÁ T RÄ RÆ SÉ SÉÆ SË",
                "ಗ Uï UÀ UÁ V UÀÄ UÀÆ UÉ UÉÆ UË",
                "ಘ Wï WÀ WÁ X WÀÄ WÀÆ WÉ WÉÆ WË",
                "ಚ Zï ZÀ ZÁ a ZÀÄ ZÀÆ ZÉ ZÉÆ ZË",
                "ಛ bï bÀ bÁ c bÀÄ bÀÆ bÉ bÉÆ bË",
                "ಜ eï d eÁ f dÄ dÆ eÉ eÉÆ eË",
                "ಝ gÀhiï gÀhÄ gÀhiÁ jhÄ gÀhÄÄ gÀhÄÆ gÉhÄ gÉhÆ gÀhiË",
                "ಟ mï l mÁ n lÄ lÆ mÉ mÉÆ mË",
                "ಠ oï oÀ oÁ p oÀÄ oÀÆ oÉ oÉÆ oË",
                "ಡ qï qÀ qÁ r qÀÄ qÀÆ qÉ qÉÆ qË",
                "ಢ qsï qsÀ qsÁ rü qsÀÄ qsÀÆ qsÉ qsÉÆ qsË",
                "ಣ uï t uÁ tÂ tÄ tÆ uÉ uÉÆ uË",
                "ತ vï vÀ vÁ w vÀÄ vÀÆ vÉ vÉÆ vË",
                "ಥ xï xÀ xÁ y xÀÄ xÀÆ xÉ xÉÆ xË",
                "ದ zï zÀ zÁ ¢ zÀÄ zÀÆ zÉ zÉÆ zË",
                "ಧ zsï zsÀ zsÁ ¢ü zsÀÄ zsÀÆ zsÉ zsÉÆ zsË",
                "ನ £ï £À £Á ¤ £ÀÄ £ÀÆ £É £ÉÆ £Ë",
                "ಪ ¥ï ¥À ¥Á ¦ ¥ÀÅ ¥ÀÇ ¥É ¥ÉÆ ¥Ë",
                "ಫ ¥sï ¥sÀ ¥sÁ ¦ü ¥sÀÅ ¥sÀÇ ¥sÉ ¥sÉÆ ¥sË",
                "ಬ ¨ï § ¨Á © §Ä §Æ ¨É ¨ÉÆ ¨Ë",
                "ಭ ¨sï ¨sÀ ¨sÁ ©ü ¨sÀÄ ¨sÀÆ ¨sÉ ¨sÉÆ ¨sË",
                "ಮ ªÀiï ªÀÄ ªÀiÁ «Ä ªÀÄÄ ªÀÄÆ ªÉÄ ªÉÆ ªÀiË",
                "ಯ AiÀiï AiÀÄ AiÀiÁ ¬Ä AiÀÄÄ AiÀÄÆ AiÉÄ AiÉÆ AiÀiË",
                "ರ gï gÀ gÁ j gÀÄ gÀÆ gÉ gÉÆ gË",
                "ಲ ¯ï ® ¯Á ° ®Ä ®Æ ¯É ¯ÉÆ ¯Ë",
                "ವ ªï ªÀ ªÁ « ªÀÅ ªÀÇ ªÉ ªÉÇ ªË",
                "ಶ ±ï ±À ±Á ² ±ÀÄ ±ÀÆ ±É ±ÉÆ ±Ë",
                "ಷ µï µÀ µÁ ¶ µÀÄ µÀÆ µÉ µÉÆ µË",
                "ಸ ¸ï ¸À ¸Á ¹ ¸ÀÄ ¸ÀÆ ¸É ¸ÉÆ ¸Ë",
                "ಹ ºï ºÀ ºÁ » ºÀÄ ºÀÆ ºÉ ºÉÆ ºË",
                "ಳ ¼ï ¼À ¼Á ½ ¼ÀÄ ¼ÀÆ ¼É ¼ÉÆ ¼Ë" })
            {
                Rows[row[0]] = row.Substring(2).Split(' ');
            }
        }

        private static Dictionary<char, string> Table(string[] entries)
        {
            Dictionary<char, string> table = new Dictionary<char, string>();
            foreach (string entry in entries) table[entry[0]] = entry.Substring(1);
            return table;
        }

        // The character at index, or '\0' past the end, so that lookahead needs no length checks.
        private static char At(string text, int index)
        {
            return index < text.Length ? text[index] : '\0';
        }

        /// <summary>
        /// Converts text syllable by syllable. A Kannada character (U+0C80 to U+0CFF) that has no
        /// Nudi glyph is copied as it is and, when unconverted is not null, added to it; anything
        /// else that is not Kannada is copied as it is.
        /// </summary>
        public static Conversion ToAscii(string text, ICollection<char> unconverted)
        {
            StringBuilder output = new StringBuilder();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                string[] forms;
                if (!Rows.TryGetValue(c, out forms))
                {
                    string letter;
                    if (Letters.TryGetValue(c, out letter)) output.Append(letter);
                    else
                    {
                        output.Append(c);
                        if (c >= '\u0C80' && c <= '\u0CFF' && unconverted != null) unconverted.Add(c);
                    }
                    i++;
                    continue;
                }
                // ರ್ before another consonant is the arkavattu: nothing is written for it here,
                // and it follows the whole syllable of that consonant.
                bool arkavattu = c == Ra && At(text, i + 1) == Halant && Rows.ContainsKey(At(text, i + 2));
                if (arkavattu)
                {
                    i += 2;
                    forms = Rows[text[i]];
                }
                i++;
                StringBuilder ottus = new StringBuilder();
                string ottu;
                while (At(text, i) == Halant && Ottus.TryGetValue(At(text, i + 1), out ottu))
                {
                    ottus.Append(ottu);
                    i += 2;
                }
                // Index 1 of a row is the plain consonant; a ್ with no consonant after it takes the
                // row's first form.
                string form = forms[1];
                string tail = "";
                string sign;
                if (At(text, i) == Halant)
                {
                    form = forms[0];
                    i++;
                }
                else if (Signs.TryGetValue(At(text, i), out sign))
                {
                    form = forms[sign[0] - '0'];
                    tail = sign.Substring(1);
                    i++;
                }
                output.Append(form).Append(ottus).Append(tail);
                if (At(text, i) == '\u0C82' || At(text, i) == '\u0C83')
                {
                    output.Append(Letters[text[i]]);
                    i++;
                }
                if (arkavattu) output.Append(Arkavattu);
            }
            return new Conversion { Text = output.ToString() };
        }
    }
}
