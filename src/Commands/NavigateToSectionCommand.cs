/*
 * A routed command that carries the Section to navigate to, so one handler can serve many
 * instances and read the target from the command itself.
 */
using System.Windows.Input;
using Paprika.Misc;

namespace Paprika.Commands
{
    public class NavigateToSectionCommand : RoutedCommand
    {
        public Section Section { get; set; }

        public NavigateToSectionCommand(Section section) : base()
        {
            Section = section;
        }
    }
}
