/*
 * Names the two formats an export can produce.
 */
namespace Paprika.Exporters
{
	public enum ExportType { Paprikarecipes, HTML }
}
