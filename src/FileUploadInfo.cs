/*
 * Holds what an upload needs: target schema and section, parent record, file id, name, size,
 * content stream and the created entity.
 */
using System;
using System.IO;
using BPMSoft.Core.Entities;
using BPMSoft.Web.Http.Abstractions;

namespace QUASAREL.Core
{
	public class FileUploadInfo
	{
		public string EntitySchemaName { get; set; }
		public string Origin { get; set; }
		public string DataColumnName { get; set; }
		public string Name { get; set; }
		public Guid Id { get; set; }
		public decimal TotalFileLength { get; set; }
		public string SectionName { get; set; }
		public Guid ParentEntityId { get; set; }
		public Stream Content { get; set; }
		public Entity FileEntity { get; set; }

		public FileUploadInfo()
		{
		}

		/// <summary>
		/// Reads the form fields of a multipart upload. Content is taken from the "files" part only
		/// when the request carries files and stays null otherwise. Parsing the Guid and decimal
		/// fields throws on missing or malformed values.
		/// </summary>
		public FileUploadInfo(HttpRequest request)
		{
			if (request.Files.Count > 0) {
				HttpPostedFile uploadFile = request.Files["files"];
				Content = uploadFile.InputStream;
			}
			ParentEntityId = new Guid(request.Form["parentColumnValue"]);
			SectionName = request.Form["parentColumnName"];
			TotalFileLength = decimal.Parse(request.Form["totalFileLength"]);
			Id = new Guid(request.Form["fileId"]);
			Name = request.Form["fileName"];
			DataColumnName = request.Form["columnName"];
			EntitySchemaName = request.Form["entitySchemaName"];
			Origin = request.Headers["Origin"];
		}
	}
}
