/*
 * Serves application info, network state and a problem-report endpoint. Info and State each return
 * a small JObject as a JSON string. SendProblemReport attaches the tail of the log file when one
 * exists, builds a private SupportTicket from the posted payload and the configured language, and
 * hands it to the CrispClient singleton. It answers 204 on success and 500 with the encoded errors
 * or exception otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GameAnalyticsSDK.Net;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Rennonex.Crisp;

namespace Rennonex.Controllers;

[ApiController]
[Route("[controller]/[action]")]
[ServiceFilter(typeof(LanguageActionFilter))]
public class ApplicationController : Controller {

	[HttpGet]
	public IActionResult Info() {
		var j = new JObject() {
			{"name",Application.PublicName},
			{"version",JToken.FromObject(Application.Version)}
		};
		return Ok(j.ToString());
	}

	[HttpGet]
	public IActionResult State() {
		var j = new JObject() {
			{"online",Application.NetworkMonitor.Connected}
		};
		return Ok(j.ToString());
	}

	[HttpPost]
	public IActionResult SendProblemReport([FromBody] ProblemReportPayload payload) {
		var crisp = CrispClient.Instance;
		try {
			var attachments = new List<TicketAttachment>();
			if (System.IO.File.Exists(Application.LogFilePath)) {
				var logContent = Encoding.UTF8.GetBytes(System.IO.File.ReadAllText(Application.LogFilePath,Encoding.UTF8));
				// Keeps at most the last 1,000,000 bytes of the log. A 1,200,000-byte log gives
				// offset 200,000, so bytes 200,000 to 1,199,999 are copied. A smaller log gives an
				// offset of zero or less and is sent whole. The cut counts bytes, not characters.
				var offset = logContent.Length - 1000000;
				if (offset > 0) {
					var limitedByteArray = new byte[1000000];
					Array.Copy(logContent,offset,limitedByteArray,0,1000000);
					logContent = limitedByteArray;
				}
				var now = DateTime.Now;
				// The fields are not zero-padded, so 9:07 local time ends the name in ---9-7.txt.
				var filename = $"log-{now.Year}-{now.Month}-{now.Day}---{now.Hour}-{now.Minute}.txt";
				attachments.Add(new TicketAttachment(filename,"text/plain",logContent));
			}
			var ticket = new SupportTicket() {
				Name = payload.Name,
				From = payload.Email,
				Subject = payload.Subject,
				Message = payload.Text,
				Attachments = attachments,
				Type = TicketTypes.Private,
				AppVersion = Application.Version,
				AppLanguageCode = Configuration.GetValue<string>("Language")
			};
			// If validation fails but the error list is empty, nothing is posted and the method
			// still reaches the 204 below.
			if (ticket.Validate(out var errors)) crisp.PostTicket(ticket);
			else if (errors.Length != 0) {
				Log.Error(string.Join(Environment.NewLine,errors),null);
				return StatusCode(500,errors.ToJson(false).ToBase64());
			}
		}
		catch (Exception exception) {
			// Failures from reading the log or from posting the ticket both land here and are
			// logged before the 500.
			Log.Error("SendProblemReport.PostTicket",exception);
			return StatusCode(500,exception.ToJson(false).ToBase64());
		}
		return NoContent();
	}

	public class ProblemReportPayload {
		public string Name { get; set; }
		public string Email { get; set; }
		public string Subject { get; set; }
		public string Text { get; set; }
	}

}
