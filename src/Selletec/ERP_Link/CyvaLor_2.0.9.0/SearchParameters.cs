using Selletec.ErpLink.Common;


namespace Selletec.ErpLink.NavisionSoap
{
    internal enum SearchResultAction
	{
		Get,
		FetchFirst
	}
}
