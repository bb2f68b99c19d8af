// Stands in for Google.Apis.Drive.v3 (the Drive client, not served here): the service, the files
// resource's resumable create and list, and the file, over the served Google.Apis core. The
// service honours Initializer.BaseUri, so a local stand-in server (stubs/Servers) can answer.
using System.Collections.Generic;
using System.IO;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Upload;
using Google.Apis.Util;
using Newtonsoft.Json;

namespace Google.Apis.Drive.v3
{
    /// <summary>
    /// The Drive API service: its files resource, at Initializer.BaseUri or Google's address.
    /// </summary>
    public class DriveService : BaseClientService
    {
        public DriveService(Initializer initializer) : base(initializer)
        {
            BaseUri = BaseUriOverride ?? "https://www.googleapis.com/";
            Files = new FilesResource(this);
        }

        public override string Name => "drive";
        public override string BaseUri { get; }
        public override string BasePath => "drive/v3/";
        public override IList<string> Features => new string[0];

        public virtual FilesResource Files { get; }
    }

    public class FilesResource
    {
        private readonly IClientService _service;

        public FilesResource(IClientService service)
        {
            _service = service;
        }

        /// <summary>
        /// Uploads the stream as a new file with the body's metadata (a resumable upload).
        /// </summary>
        public virtual CreateMediaUpload Create(Data.File body, Stream stream, string contentType)
        {
            return new CreateMediaUpload(_service, body, stream, contentType);
        }

        public virtual ListRequest List()
        {
            return new ListRequest(_service);
        }

        public class CreateMediaUpload : ResumableUpload<Data.File, Data.File>
        {
            public CreateMediaUpload(IClientService service, Data.File body, Stream stream, string contentType)
                : base(service, "upload/" + service.BasePath + "files", "POST", stream, contentType)
            {
                Body = body;
            }

            /// <summary>
            /// The fields of the created file to answer with ("*": all).
            /// </summary>
            [RequestParameter("fields", RequestParameterType.Query)]
            public virtual string Fields { get; set; }
        }

        /// <summary>
        /// A page of the user's files.
        /// </summary>
        public class ListRequest : ClientServiceRequest<Data.FileList>
        {
            public ListRequest(IClientService service) : base(service)
            {
                InitParameters();
            }

            [RequestParameter("pageSize", RequestParameterType.Query)]
            public virtual int? PageSize { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }

            [RequestParameter("fields", RequestParameterType.Query)]
            public virtual string Fields { get; set; }

            public override string MethodName => "list";
            public override string HttpMethod => "GET";
            public override string RestPath => "files";

            protected override void InitParameters()
            {
                base.InitParameters();
                foreach (string name in new[] { "pageSize", "pageToken", "fields" })
                    RequestParameters.Add(name, new Parameter { Name = name, IsRequired = false, ParameterType = "query" });
            }
        }
    }
}

namespace Google.Apis.Drive.v3.Data
{
    public class File : IDirectResponseSchema
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }

        [JsonProperty("name")]
        public virtual string Name { get; set; }

        [JsonProperty("parents")]
        public virtual IList<string> Parents { get; set; }

        public virtual string ETag { get; set; }
    }

    public class FileList : IDirectResponseSchema
    {
        [JsonProperty("files")]
        public virtual IList<File> Files { get; set; }

        [JsonProperty("nextPageToken")]
        public virtual string NextPageToken { get; set; }

        public virtual string ETag { get; set; }
    }
}
