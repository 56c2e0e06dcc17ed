/*
 * Abstracts file storage: Store returns a string, while Load and Delete address a file by a schema
 * name plus a remote id. StorageTypeId tells implementations apart.
 */
using System;

namespace QUASAREL.Core.Storage
{
    public interface IStorage
    {
        string Store(FileUploadInfo fileInfo);
        FileInfo Load(string fileSchemaName, string remoteFileId);
        Guid StorageTypeId { get; }
        void Delete(string fileSchemaName, string remoteFileId);
    }
}
