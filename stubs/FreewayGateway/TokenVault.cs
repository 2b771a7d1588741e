// Part of the Freeway gateway stand-in: remembers the card behind each token the stand-in issued
// (runTransaction token creation, CardStor Submit, Tempoe Tokenize), so the Tardis service can
// turn a token back into its card and a payment on a token is decided on that card. Tokens derive
// from the card alone, so one vault serves all.
using System.Collections.Concurrent;

namespace FreewayGateway
{
    public static class TokenVault
    {
        public class Card
        {
            public string Pan;
            public int ExpMonth;
            public int ExpYear;
        }

        private static readonly ConcurrentDictionary<string, Card> Cards = new ConcurrentDictionary<string, Card>();

        /// <summary>Keeps the card of a token issued for a known PAN.</summary>
        public static void Remember(string token, string pan, int expMonth, int expYear)
        {
            if (!string.IsNullOrEmpty(token) && pan != null)
                Cards[token] = new Card { Pan = pan, ExpMonth = expMonth, ExpYear = expYear };
        }

        public static bool TryGet(string token, out Card card)
        {
            card = null;
            return token != null && Cards.TryGetValue(token, out card);
        }
    }
}
