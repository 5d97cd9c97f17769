/*
 * Enumerates the kinds of meal entries and the four meal types.
 */
namespace Paprika.Data
{
	public enum MealKind { Recipe, Note, Menu }
	public enum MealType { BREAKFAST, LUNCH, DINNER, SNACK }
}
