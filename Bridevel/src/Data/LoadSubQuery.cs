/*
 * Holds a sub-query command string given at construction and exposes it read-only, never changing
 * it.
 */
using System.ComponentModel;
using System.ComponentModel.Design;
using Bridevel.BusinessLogic;

namespace Bridevel.Data
{
[EditorBrowsable(EditorBrowsableState.Never)]
	public class LoadSubQuery
{
	string subQueryCommand;

	public LoadSubQuery(string subQueryCommand)
	{
		this.subQueryCommand = subQueryCommand;
	}

	public string SubQueryCommand { get { return this.subQueryCommand; } }
}

}
