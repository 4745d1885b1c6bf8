/*
 * Asks for one file's info by id, carrying the application, requestor name and request time.
 */
using System;

namespace OnlineStorage.Requests
{
    public class LoadFileInfoRequest : Request<LoadFileInfoResponse>
    {
        public Guid FileId { get; init; }

        public string RequestedApplication { get; init; }

        public string RequestorName { get; init; }

        public DateTime RequestTime { get; init; }
    }
}
