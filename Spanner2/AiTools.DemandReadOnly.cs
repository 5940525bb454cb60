using System.Text.Json;

namespace Spanner2
{
	public static partial class AiTools
	{
		/// <summary>
		/// True when the arguments only ask to read the demand model: Get, Predict, or Build
		/// with Preview. A build without Preview changes the document.
		/// </summary>
		internal static bool DemandModelReadOnly(JsonElement arguments)
		{
			// With no object to read, the default action is Get, which is read-only.
			if (arguments.ValueKind != JsonValueKind.Object)
				return true;
			string action = "Get";
			bool preview = false;
			foreach (var property in arguments.EnumerateObject())
			{
				// Keys are matched without regard to case. An Action that is not a string becomes
				// empty, which still counts as a read.
				if (property.Name.Equals("Action", StringComparison.OrdinalIgnoreCase))
					action = property.Value.ValueKind == JsonValueKind.String
						? property.Value.GetString()?.Trim() ?? string.Empty : string.Empty;
				else if (property.Name.Equals("Preview", StringComparison.OrdinalIgnoreCase))
					preview = property.Value.ValueKind == JsonValueKind.True;
			}
			return action.Length == 0 || action.Equals("Get", StringComparison.OrdinalIgnoreCase)
				|| action.Equals("Predict", StringComparison.OrdinalIgnoreCase)
				|| (action.Equals("Build", StringComparison.OrdinalIgnoreCase) && preview);
		}
	}
}
