using System.Collections.Generic;
using Cynono.Kannada;
using Xunit;

namespace Cynono.KannadaWordAddin.Tests
{
    public class EngineTests
    {
        [Theory]
        // The words checked against the font in nudi.md.
        [InlineData("ಕನ್ನಡ", "PÀ£ÀßqÀ")]
        [InlineData("ಜನಪ್ರಿಯ", "d£À¦æAiÀÄ")]
        [InlineData("ಟಿಪ್ಪಣಿ", "n¥ÀàtÂ")]
        [InlineData("ಮುದ್ರಿಸುತ್ತಿರುವುದು", "ªÀÄÄ¢æ¸ÀÄwÛgÀÄªÀÅzÀÄ")]
        [InlineData("ಸ್ವಾತಂತ್ರ", "¸ÁévÀAvÀæ")]
        [InlineData("ಲೆಕ್ಕ ಪರಿಷೋದಕರು", "¯ÉPÀÌ ¥ÀjµÉÆÃzÀPÀgÀÄ")]
        [InlineData("ಸೌಕರ್ಯ", "¸ËPÀAiÀÄð")]
        [InlineData("ಮೃಡ", "ªÀÄÈqÀ")]
        [InlineData("ಎಂಬ", "JA§")]
        // A vowel sign's tail after the ottus, with one and with two ottus.
        [InlineData("ಶ್ರೀ", "²æÃ")]
        [InlineData("ಸ್ಮೃತಿ", "¸ÀäÈw")]
        [InlineData("ಸ್ತ್ರೀ", "¹ÛæÃ")]
        // A halant at the end of a word, after an ottu and an anusvara.
        [InlineData("ಬ್ಯಾಂಕ್", "¨ÁåAPï")]
        // The arkavattu after the whole next syllable: its ottus, its tail and its anusvara.
        [InlineData("ರ್ಮ್ಯಾ", "ªÀiÁåð")]
        [InlineData("ಕೀರ್ತಿ", "QÃwð")]
        [InlineData("ಪೂರ್ವೀಂ", "¥ÀÇ«ÃAð")]
        // Text that is not Kannada is copied as it is.
        [InlineData("Word ಕನ್ನಡ 2024!", "Word PÀ£ÀßqÀ 2024!")]
        [InlineData("", "")]
        public void ConvertsUnicodeToNudi(string unicode, string nudi)
        {
            Assert.Equal(nudi, Engine.ToAscii(unicode, null).Text);
        }

        [Fact]
        public void KannadaWithoutAGlyphIsCopiedAndReported()
        {
            List<char> unconverted = new List<char>();
            Assert.Equal("ಙ PÀ ೧", Engine.ToAscii("ಙ ಕ ೧", unconverted).Text);
            Assert.Equal(new[] { 'ಙ', '೧' }, unconverted);
        }

        [Fact]
        public void AnswersTheReflectiveCallsOfInstallerCheck()
        {
            object result = typeof(Connect).Assembly.GetType("Cynono.Kannada.Engine").GetMethod("ToAscii").Invoke(null, new object[] { "ಶ್ರೀ", null });
            Assert.Equal("²æÃ", result.GetType().GetField("Text").GetValue(result));
        }
    }
}
