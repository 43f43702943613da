/*
 * Plain data holder for a device code response: public fields, no behaviour.
 */
namespace BELRORIA.Fit.Unity.Models
{
	class GoogleDeviceCodeResponse
    {
        public string device_code;
        public string user_code;
        public string verification_url;
        public int expires_in;
        public int interval;
    }
}
