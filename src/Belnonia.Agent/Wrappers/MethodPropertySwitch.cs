using System;
using System.Collections.Generic;

namespace Belnonia.Agent.Wrappers
{
	internal partial class MethodPropertySwitch
	{
		private static Dictionary<string, MethodProps> _Methods = new Dictionary<string, MethodProps>(StringComparer.OrdinalIgnoreCase);
	}
}
