/*
 * Korean particles after a version number, chosen by how its last digit is read aloud: 영, 일,
 * 삼, 육, 칠, 팔 end in a consonant and take 을; 이, 사, 오, 구 take 를. For 으로/로 the ㄹ
 * endings (일, 칠, 팔) take 로 like the vowels.
 */
namespace SoundDeck
{
    public static class Ko
    {
        static bool LastIn(string text, string digits)
        {
            return !string.IsNullOrEmpty(text) && digits.IndexOf(text[text.Length - 1]) >= 0;
        }

        // Example: "2.1.0" gives "2.1.0 을" and "2.1.2" gives "2.1.2 를".
        public static string Eul(string text)
        {
            return text + (LastIn(text, "013678") ? " 을" : " 를");
        }

        // Example: "2.1.3" gives "2.1.3 으로" and "2.1.1" gives "2.1.1 로".
        public static string Euro(string text)
        {
            return text + (LastIn(text, "036") ? " 으로" : " 로");
        }
    }
}
