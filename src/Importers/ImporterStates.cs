/*
 * Holds the parser states that mark which section of an imported recipe is being read.
 */
namespace Paprika.Importers
{
	internal enum MMfImporterState { None, Directions, Ingredients }
	internal enum MxpParserState { None, Directions, Ingredients, Categories, Notes, Name }
}
