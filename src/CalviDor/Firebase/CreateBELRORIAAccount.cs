/*
 * Sends a new-account request to a REST endpoint and reports the outcome through the shared
 * YURmainMenu.login_status text. CreateNewAccount serializes the three values to JSON and starts
 * HTTP_POST_REQUEST as a coroutine on this component, so the component must sit on an active
 * GameObject. IsValidEmail is a separate check that callers run before sending.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Security.Policy;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using CalviDor.YURfitUI;

namespace CalviDor.Firebase
{
    public class CreateBELRORIAAccount : MonoBehaviour
    {
        public class NewAccount
        {
            public string email { get; set; }
            public string password { get; set; }
            public string displayName { get; set; }
        }

        public bool IsValidEmail(string email)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }

        public void CreateNewAccount(string email, string password, string displayName)
        {
            NewAccount create = new NewAccount();
            create.email = email;
            create.password = password;
            create.displayName = displayName;

            // The JSON property names are taken as they stand from NewAccount: email, password and
            // displayName.
            var jsonData = JsonConvert.SerializeObject(create);

            StartCoroutine(HTTP_POST_REQUEST(jsonData));
        }

        public IEnumerator HTTP_POST_REQUEST(string JSON = null, string REST_Destination = "/user/create")
        {
            string url = "https://accounts-app.example/api/v1/hidden" + REST_Destination;
            UnityWebRequest uwr = new UnityWebRequest(url, "POST");

            // A body and the JSON content type are attached only for input that is non-empty and
            // not "{}". Otherwise the POST goes out with no body at all.
            if (JSON != "{}" && JSON != null && JSON != string.Empty && JSON != "")
            {
                byte[] jsonToSend = new System.Text.UTF8Encoding().GetBytes(JSON);
                uwr.uploadHandler = new UploadHandlerRaw(jsonToSend);
                uwr.SetRequestHeader("Content-Type", "application/json");
            }

            uwr.downloadHandler = new DownloadHandlerBuffer();
            yield return uwr.SendWebRequest();

            if (uwr.isNetworkError)
            {
                Console.WriteLine("!!!  Error While Sending: " + uwr.error);
                YURmainMenu.login_status.text = "Account creation failed!! Please try again";
            } else
            {
                // HTTP error responses are not network errors, so they land here. Any code other
                // than exactly 200 counts as failure, and the response body is never read.
                if(uwr.responseCode != 200)
                {
                    YURmainMenu.login_status.text = "Account creation failed!! Please try again";
                } else
                {
                    YURmainMenu.login_status.text = "Account Creation successful! Please login";
                }
            }
        }

    }
}
