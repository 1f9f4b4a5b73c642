using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Ixtarex.Util
{
	/// <summary>
	/// Small HTTP client for downloadable content: plain GET requests and file downloads with
	/// progress reported through a DownloadedFile.
	/// </summary>
	public class MoreWebClient
	{
		private static readonly HttpClient client = new HttpClient();

		/// <summary>
		/// The body of the answer to a GET request, or null if the server answered with an error
		/// status or could not be reached.
		/// </summary>
		public async Task<string> GetRequestAsync(string url)
		{
			try
			{
				using (var response = await client.GetAsync(url).ConfigureAwait(false))
				{
					if (!response.IsSuccessStatusCode)
						return null;
					return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
				}
			}
			catch (HttpRequestException)
			{
				return null;
			}
		}

		/// <summary>
		/// Downloads file.RemotePath to file.LocalPath. The data goes to a temporary file first,
		/// so an interrupted download never leaves a partial file under the final name.
		/// DownloadStarted is raised once the server has answered, DownloadEnded whenever a
		/// started download stops. Throws WebException when the server cannot be reached or
		/// answers with an error, OperationCanceledException when the file was cancelled.
		/// </summary>
		public void DownloadFile(DownloadedFile file)
		{
			var token = file.CancellationToken;
			token.ThrowIfCancellationRequested();

			HttpResponseMessage response;
			try
			{
				response = client.GetAsync(file.RemotePath, HttpCompletionOption.ResponseHeadersRead, token).GetAwaiter().GetResult();
			}
			catch (HttpRequestException e)
			{
				throw new WebException(e.Message, e, WebExceptionStatus.ConnectFailure, null);
			}

			using (response)
			{
				if (!response.IsSuccessStatusCode)
					throw new WebException("Download of " + file.RemotePath + " failed: " + (int)response.StatusCode + " " + response.ReasonPhrase, WebExceptionStatus.ProtocolError);

				file.OnDownloadStarted(response.Content.Headers.ContentLength ?? 0);
				var tempPath = file.LocalPath + ".part";
				try
				{
					using (var input = response.Content.ReadAsStream(token))
					using (var output = File.Create(tempPath))
					{
						var buffer = new byte[81920];
						int read;
						while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
						{
							token.ThrowIfCancellationRequested();
							output.Write(buffer, 0, read);
							file.OnBytesReceived(read);
						}
					}
					File.Move(tempPath, file.LocalPath, true);
				}
				finally
				{
					if (File.Exists(tempPath))
						File.Delete(tempPath);
					file.OnDownloadEnded();
				}
			}
		}
	}
}
