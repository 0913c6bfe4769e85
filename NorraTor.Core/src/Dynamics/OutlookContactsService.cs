/*
 * Reads the signed-in user's personal contacts from Microsoft Graph, using the same sign-in path
 * as the organization contacts reader. It tries a silent token for the first cached account.
 * Otherwise it shows an interactive prompt bounded by three minutes, or returns NeedsSignIn when
 * prompting is not allowed. FetchContactsAsync then pages through /me/contacts, keeping a contact
 * only when it has a name or a number. The number is the mobile phone, else the first non-blank
 * business phone.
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
	/// <summary>
	/// Lee los contactos personales de Outlook (Microsoft Graph /me/contacts).
	/// </summary>
	public class OutlookContactsService
	{
		/// <summary>
		/// Both the silent and the interactive requests use these scopes, so changing them changes
		/// what the user is asked to consent to.
		/// </summary>
		private static readonly string[] Scopes = { "User.Read", "Contacts.Read" };

		private readonly IPublicClientApplication _app;
		private readonly Func<AcquireTokenInteractiveParameterBuilder, AcquireTokenInteractiveParameterBuilder>? _configureInteractive;

		public OutlookContactsService(
			IPublicClientApplication app,
			Func<AcquireTokenInteractiveParameterBuilder, AcquireTokenInteractiveParameterBuilder>? configureInteractive = null)
		{
			_app = app;
			_configureInteractive = configureInteractive;
		}

		public async Task<DynamicsContactsResult> GetContactsAsync(bool allowInteractive, CancellationToken ct = default)
		{
			var accounts = await _app.GetAccountsAsync();
			// The account is kept so the interactive prompt below can be aimed at the same account
			// the silent attempt used; when the cache is empty it stays null and no account is
			// set.
			var account = accounts.FirstOrDefault();

			AuthenticationResult authResult;
			try
			{
				authResult = await _app.AcquireTokenSilent(Scopes, account).ExecuteAsync(ct);
			}
			catch (MsalUiRequiredException)
			{
				if (!allowInteractive)
					return new DynamicsContactsResult { NeedsSignIn = true };

				// The linked token ends the prompt on caller cancellation or after three minutes;
				// only the timer case is turned into TimeoutException.
				using (var timeoutCts = new CancellationTokenSource(TimeSpan.FromMinutes(3)))
				using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token))
				{
					try
					{
						var builder = _app.AcquireTokenInteractive(Scopes);
						if (account != null)
							builder = builder.WithAccount(account);
						if (_configureInteractive != null)
							builder = _configureInteractive(builder);
						authResult = await builder.ExecuteAsync(linkedCts.Token);
					}
					catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
					{
						throw new TimeoutException("Tiempo de espera agotado esperando el inicio de sesion de Outlook.");
					}
				}
			}

			var list = await FetchContactsAsync(authResult.AccessToken, ct);
			return new DynamicsContactsResult { Contacts = list };
		}

		private static async Task<List<Contact>> FetchContactsAsync(string accessToken, CancellationToken ct)
		{
			using var http = new HttpClient();
			http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
			http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

			var contacts = new List<Contact>();
			// $top asks for up to 200 contacts per page; with the 50-page cap below, at most
			// 10,000 contacts are read.
			string? nextUrl = "https://graph.microsoft.com/v1.0/me/contacts?$select=id,displayName,businessPhones,mobilePhone&$top=200";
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
						// mobilePhone wins when it is a string; otherwise, for businessPhones ["",
						// "555"], the blank entry is skipped and "555" is used.
						string? number = GetString(item, "mobilePhone") ?? GetFirstString(item, "businessPhones");
						string? displayName = GetString(item, "displayName");
						// Entries with neither a name nor a number are dropped; an entry with only
						// a number uses that number as its name.
						if (!string.IsNullOrWhiteSpace(number) || !string.IsNullOrWhiteSpace(displayName))
						{
							contacts.Add(new Contact
							{
								Id = GetString(item, "id"),
								Name = string.IsNullOrWhiteSpace(displayName) ? number : displayName,
								Number = number,
								Source = ContactSource.Outlook,
							});
						}
					}
				}

				// Paging stops when nextLink is missing or not a string.
				nextUrl = doc.RootElement.TryGetProperty("@odata.nextLink", out var next)
						  && next.ValueKind == JsonValueKind.String
					? next.GetString()
					: null;
				page++;
			}

			return contacts;
		}

		private static string? GetString(JsonElement element, string propertyName)
			=> element.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.String
				? prop.GetString()
				: null;

		/// <summary>
		/// Walks the array in order and returns the first non-blank string, skipping non-string
		/// items. It returns null when the property is missing, is not an array or has no such
		/// string.
		/// </summary>
		private static string? GetFirstString(JsonElement element, string arrayPropertyName)
		{
			if (element.TryGetProperty(arrayPropertyName, out var prop) && prop.ValueKind == JsonValueKind.Array)
			{
				foreach (var item in prop.EnumerateArray())
				{
					if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
						return item.GetString();
				}
			}
			return null;
		}
	}
}
