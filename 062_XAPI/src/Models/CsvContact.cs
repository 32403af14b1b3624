/*
 * Holds one contact row from a CSV import, with name, company, title, department, phone, fax and
 * email columns all as strings. No property has a default, so an unset column stays null.
 */
namespace XAPI.Models;

class CsvContact
{
    public string FirstName { get; set; }

    public string LastName { get; set; }

    public string Company { get; set; }

    public string Mobile { get; set; }

    public string Mobile2 { get; set; }

    public string Home { get; set; }

    public string Title { get; set; }

    public string Business { get; set; }

    public string Business2 { get; set; }

    public string Email { get; set; }

    public string Other { get; set; }

    public string BusinessFax { get; set; }

    public string Department { get; set; }

    public string Pager { get; set; }
}
