using System;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;

namespace CaldeTia.DataServices.Interfaces
{
    /// <summary>
    /// WebHttpBehavior of both ends of IServiceContract. Mono's client cannot send a wrapped body with
    /// several parts, so an operation with two complex parameters sends the first in its UriTemplate:
    /// the data contract serialization of the value, base64url coded, and the second as the body.
    /// </summary>
    public class ServiceContractBehavior : WebHttpBehavior
    {
        protected override QueryStringConverter GetQueryStringConverter(OperationDescription operationDescription)
        {
            return new DataContractQueryStringConverter();
        }

        private class DataContractQueryStringConverter : QueryStringConverter
        {
            public override bool CanConvert(Type type)
            {
                return true;
            }

            public override string ConvertValueToString(object parameter, Type parameterType)
            {
                if (base.CanConvert(parameterType))
                    return base.ConvertValueToString(parameter, parameterType);
                var stream = new MemoryStream();
                new DataContractSerializer(parameterType).WriteObject(stream, parameter);
                return Convert.ToBase64String(stream.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }

            public override object ConvertStringToValue(string parameter, Type parameterType)
            {
                if (base.CanConvert(parameterType))
                    return base.ConvertStringToValue(parameter, parameterType);
                var base64 = parameter.Replace('-', '+').Replace('_', '/');
                var data = Convert.FromBase64String(base64.PadRight((base64.Length + 3) / 4 * 4, '='));
                return new DataContractSerializer(parameterType).ReadObject(new MemoryStream(data));
            }
        }
    }
}
