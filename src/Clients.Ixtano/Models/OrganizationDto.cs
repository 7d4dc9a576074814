/*
 * An organization as the service sends it: its id and name.
 */
using System;

namespace Clients.Ixtano.Models
{
    public class OrganizationDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}
