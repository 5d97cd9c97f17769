/*
 * Defines character classes, token types and grocery list filters, used when breaking ingredient
 * text into tokens and when listing groceries.
 */
namespace Paprika.Ingredients
{
	public enum CharType { None, Digit, Letter, Space, Punctuation, Fraction, Hyphen, Unknown }
	public enum GroceryListFilterType { All, Purchased, Unpurchased }
	public enum TokenType {
		None,
		Period,
		Divider,
		Punctuation,
		Unit,
		Preparation,
		Adjective,
		Preposition,
		Conjunction,
		Range,
		Numeric,
		Ingredient,
		Color,
		Number,
		Hyphen,
		Size
	}
}
