/*
 * Chooses whether a search result is used whole or only its first array element.
 */
namespace Selletec.ErpLink.NavisionSoap
{
    internal enum SearchResultAction
	{
		Get,
		FetchFirst
	}
}
