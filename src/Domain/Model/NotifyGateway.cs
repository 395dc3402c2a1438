/*
 * Plain data holder for an email notice: recipient name, address and language, server and property
 * names, subject and body text, gateway, a sent flag and a NotifyGatewayTypeEnum kind.
 */
using CloudantService.Domain.Enum;
using System;

namespace CloudantService.Domain.Model
{
    public class NotifyGateway
    {
        public long Id { get; set; }

        public string Username { get; set; }

        public string Email { get; set; }

        public string Language { get; set; }

        public string Server { get; set; }

        public string Property { get; set; }

        public string Subject { get; set; }

        public string Message { get; set; }

        public string Gateway { get; set; }

        public bool EmailSent { get; set; }

        public NotifyGatewayTypeEnum Type { get; set; }
    }
}
