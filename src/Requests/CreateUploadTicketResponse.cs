/*
 * Carries the upload ticket reserved by a CreateUploadTicketRequest.
 */
namespace OnlineStorage.Requests;

public class CreateUploadTicketResponse
{
    public Guid UploadTicket { get; init; }
}
