/*
 * Carries a named data file whose contents may be hidden from the client. Create picks the form to
 * return, and Empty gives a file with no data.
 */
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models
{
    [DataContract(Name = "ConcealedDataFile")]
    public class XConcealedDataFile
    {
        [DataMember]
        [ShortString]
        public string? Name { get; set; }

        [DataMember]
        [MaxStringSize(128 * 1024)]
        public string? Contents { get; set; }

        [DataMember]
        public bool? Concealed { get; set; }

        public static XConcealedDataFile? Create(string fileName, string contents, bool concealed = false)
        {
            // With null or empty contents, a concealed file yields null, while an unconcealed one
            // yields Empty(), whose name stays null.
            if (string.IsNullOrEmpty(contents))
            {
                return concealed ? null : Empty();
            }

            // A concealed file keeps only its name and Concealed = true, and Contents stays null.
            if (concealed)
            {
                return new XConcealedDataFile
                {
                    Name = fileName,
                    Concealed = true
                };
            }

            return new XConcealedDataFile
            {
                Name = fileName,
                Contents = contents
            };
        }

        public static XConcealedDataFile Empty() => new() {Contents = string.Empty};
    }
}
