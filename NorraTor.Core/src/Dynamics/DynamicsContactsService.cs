/*
 * Gets an access token for the organization's Web API and reads every contact record across its
 * result pages. GetContactsAsync first tries a silent sign-in with the first cached account. If
 * that needs the user, it prompts only when the caller allows it and otherwise returns NeedsSignIn
 * with no contacts. It then hands the token to FetchContactsAsync, which maps each record to a
 * Contact.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using NorraTor.Core.Models;

namespace NorraTor.Core.Dynamics
{
	public class DynamicsContactsService
	{
		private readonly IPublicClientApplication _app;
		private readonly string _orgUrl;
		private readonly Func<AcquireTokenInteractiveParameterBuilder, AcquireTokenInteractiveParameterBuilder>? _configureInteractive;

		public DynamicsContactsService(
			IPublicClientApplication app,
			string orgUrl,
			Func<AcquireTokenInteractiveParameterBuilder, AcquireTokenInteractiveParameterBuilder>? configureInteractive = null)
		{
			_app = app;
			// Trailing slashes are removed so that appending "/user_impersonation" or
			// "/api/data/..." gives a single slash; "org/" becomes "org".
			_orgUrl = orgUrl.TrimEnd('/');
			_configureInteractive = configureInteractive;
		}

		public async Task<DynamicsContactsResult> GetContactsAsync(bool allowInteractive, CancellationToken ct = default)
		{
			var scopes = new[] { _orgUrl + "/user_impersonation" };
			var accounts = await _app.GetAccountsAsync();

			AuthenticationResult authResult;
			try
			{
				authResult = await _app.AcquireTokenSilent(scopes, accounts.FirstOrDefault()).ExecuteAsync(ct);
			}
			catch (MsalUiRequiredException)
			{
				if (!allowInteractive)
					return new DynamicsContactsResult { NeedsSignIn = true };

				// The prompt ends on whichever comes first, caller cancellation or the
				// three-minute timer; the filter below turns only the timer case into
				// TimeoutException, while caller cancellation propagates unchanged.
				using (var timeoutCts = new CancellationTokenSource(TimeSpan.FromMinutes(3)))
				using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token))
				{
					try
					{
						var builder = _app.AcquireTokenInteractive(scopes);
						// The optional constructor hook may replace the builder before it runs;
						// without it the default interactive request is used.
						if (_configureInteractive != null)
							builder = _configureInteractive(builder);
						authResult = await builder.ExecuteAsync(linkedCts.Token);
					}
					catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
					{
						throw new TimeoutException(
							"Tiempo de espera agotado esperando el inicio de sesion. " +
							"Revisa la configuracion de la URI de redireccion en Entra ID para esta plataforma.");
					}
				}
			}

			var list = await FetchContactsAsync(_orgUrl, authResult.AccessToken, ct);
			return new DynamicsContactsResult { Contacts = list };
		}

		private static async Task<List<Contact>> FetchContactsAsync(string orgUrl, string accessToken, CancellationToken ct)
		{
			using var http = new HttpClient();
			http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
			http.DefaultRequestHeaders.Add("OData-MaxVersion", "4.0");
			http.DefaultRequestHeaders.Add("OData-Version", "4.0");
			http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

			var contacts = new List<Contact>();
			// Only the id, name and three phone columns are requested; paging follows
			// @odata.nextLink and stops after 50 pages even if more remain.
			string? nextUrl = orgUrl + "/api/data/v9.2/contacts?$select=contactid,fullname,telephone1,telephone2,mobilephone";
			int page = 0;

			while (nextUrl != null && page < 50)
			{
				using var response = await http.GetAsync(nextUrl, ct);
				response.EnsureSuccessStatusCode();

				using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));

				if (doc.RootElement.TryGetProperty("value", out var value))
				{
					foreach (var item in value.EnumerateArray())
					{
						// Priority is mobile, then telephone1, then telephone2: with mobilephone
						// null and telephone1 "555", the number is "555"; a non-string value
						// counts as missing.
						string? number = GetString(item, "mobilephone")
										 ?? GetString(item, "telephone1")
										 ?? GetString(item, "telephone2");

						// Name falls back to the number and then to "Sin nombre", so a record with
						// no name and no phones is still added, with a null Number.
						string? fullname = GetString(item, "fullname");
						contacts.Add(new Contact
						{
							Id = GetString(item, "contactid"),
							Name = !string.IsNullOrWhiteSpace(fullname) ? fullname : (number ?? "Sin nombre"),
							Number = number,
							Source = ContactSource.Dynamics,
						});
					}
				}

				nextUrl = doc.RootElement.TryGetProperty("@odata.nextLink", out var next)
						  && next.ValueKind == JsonValueKind.String
					? next.GetString()
					: null;
				page++;
			}

			return contacts;
		}

		/// <summary>
		/// Returns null when the property is absent or holds a non-string value, so callers can
		/// chain lookups with ??.
		/// </summary>
		private static string? GetString(JsonElement element, string propertyName)
			=> element.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.String
				? prop.GetString()
				: null;
	}
}
