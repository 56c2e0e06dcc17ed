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

		public FileUploadInfo(HttpRequest httpContext)
		{
			if (httpContext.Files.Count > 0) {
				HttpPostedFile uploadFile = httpContext.Files["files"];
				Content = uploadFile.InputStream;
			}
			ParentEntityId = new Guid(httpContext.Form["parentColumnValue"]);
			SectionName = httpContext.Form["parentColumnName"];
			TotalFileLength = decimal.Parse(httpContext.Form["totalFileLength"]);
			Id = new Guid(httpContext.Form["fileId"]);
			Name = httpContext.Form["fileName"];
			DataColumnName = httpContext.Form["columnName"];
			EntitySchemaName = httpContext.Form["entitySchemaName"];
			Origin = httpContext.Headers["Origin"];
		}
	}
}
