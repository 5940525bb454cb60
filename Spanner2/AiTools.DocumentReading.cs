using System.Text.Json;
using Spanner2;

namespace Spanner2
{
	/// <summary>
	/// The AI tools that give the model read access to the selected document.
	/// Each tool answers with plain text, the data the question needs rather
	/// than a dump of the document.
	/// </summary>
	public static partial class AiTools
	{
	}
}
