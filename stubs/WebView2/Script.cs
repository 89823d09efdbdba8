// TEMP placeholder
using System;
using System.Threading.Tasks;
namespace Microsoft.Web.WebView2.Core
{
	public partial class CoreWebView2
	{
		public Task<string> ExecuteScriptAsync(string javaScript) => throw new NotImplementedException();
		public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) => throw new NotImplementedException();
		public void PostWebMessageAsJson(string webMessageAsJson) => throw new NotImplementedException();
		public void PostWebMessageAsString(string webMessageAsString) => throw new NotImplementedException();
		public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) => throw new NotImplementedException();
		public void AddHostObjectToScript(string name, object rawObject) => throw new NotImplementedException();
		public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext) => throw new NotImplementedException();
		public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) => throw new NotImplementedException();
		public void ClearVirtualHostNameToFolderMapping(string hostName) => throw new NotImplementedException();
	}
}
