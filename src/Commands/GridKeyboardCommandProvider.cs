/*
 * Changes the Enter key in a Telerik grid so that it only commits the current edit. Every other
 * key keeps the grid's default commands.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Paprika.Commands
{
    class GridKeyboardCommandProvider : DefaultKeyboardCommandProvider
    {
        private GridViewDataControl _grid;

        public GridKeyboardCommandProvider(GridViewDataControl grid) : base(grid) {
            _grid = grid;
        }

        public override IEnumerable<ICommand> ProvideCommandsForKey(Key key)
        {
            List<ICommand> commands = base.ProvideCommandsForKey(key).ToList();
            if (key == Key.Return)
            {
                // The defaults are discarded, not appended to, so CommitEdit is the only command
                // run for Enter.
                commands.Clear();
                commands.Add(RadGridViewCommands.CommitEdit);
            }
            return commands;
        }
    }
}
