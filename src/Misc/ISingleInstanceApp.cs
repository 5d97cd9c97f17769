/*
 * Implemented by an app to receive command line arguments passed in from outside.
 */
using System.Collections.Generic;

namespace Paprika.Misc
{
	public interface ISingleInstanceApp
	{
		bool SignalExternalCommandLineArgs(IList<string> args);
	}
}
