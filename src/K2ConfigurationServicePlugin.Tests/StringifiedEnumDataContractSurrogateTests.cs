/*
 * Round-trips an enum value through a DataContractSerializer that uses the stringifying surrogate.
 * The written XML must hold the name Error. After the name is lowercased to error, reading must
 * still give EventSeverity.Error, which works only because the surrogate was built with ignoreCase
 * set to true.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using Atlas.Infrastructure.Common;
using Atlas.Service.Contracts.Serialization;
using Xunit;

namespace Atlas.SoftwareConfiguration.Services.Tests
{
    public class StringifiedEnumDataContractSurrogateTests
    {
        [Fact]
        public void PutsEnumsOnTheWireAsTheirNamesAndReadsThemBack()
        {
            // The arguments give no known types, no limit on object count, keeping of extension
            // data, no object references, and then the surrogate.
            var serializer = new DataContractSerializer(typeof(EventSeverity), null, int.MaxValue, false, false,
                new StringifiedEnumDataContractSurrogate(true));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, EventSeverity.Error);
            var xml = Encoding.UTF8.GetString(stream.ToArray());
            Assert.Contains(">Error<", xml);
            var read = serializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(xml.Replace(">Error<", ">error<"))));
            Assert.Equal(EventSeverity.Error, read);
        }
    }
}
