/*
 * Holds one token as a kind paired with its string value.
 */
namespace Paprika.Ingredients
{
    public class IngredientToken
    {
        public TokenType type;
        public string value;
    }
}
