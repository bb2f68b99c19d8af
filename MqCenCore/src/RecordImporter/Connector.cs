/*
 * Provides a bounded blocking wait for any task and a helper that starts an authenticated REST GET
 * and returns its pending response task.
 */
using MqUtilsNET;
using RestSharp;
using System.Threading.Tasks;
using System;
using System.Text;

namespace RecordImporter
{
  public class Connector
  {
    public static readonly int Max_Waiting = 7200000; // = 2 hours.

    private const string AUTHORIZATION = "authorization";
    private const string ACCEPT = "accept";

    public static void WaitForTask(Task task)
    {
      try
      {
        int i = 0;
        // The counter adds 100 per Wait(100), allowing 7,200,000 / 100 = 72,000 polls; a faulted
        // or cancelled task makes Wait throw, the catch logs it, and callers must check Status
        // themselves.
        while (task.Status != TaskStatus.RanToCompletion && i < Max_Waiting)                                       // Wait for task to complete
        {
          i = i + 100;
          task.Wait(100);
        }
      }
      catch (Exception e)
      {
        MqEventLog.LogError("WaitForTask crash:" + e);
      }
    }

    public static Task<IRestResponse> DoRequest(string serviceURL, string ApiEndpoint, string authorization, string append = "", string accept = "application/json")
    {
      StringBuilder url = new StringBuilder();
      url.Append(serviceURL);
      url.Append(ApiEndpoint);
      url.Append(append);
      RestClient restClient = new RestClient(url.ToString());
      RestRequest restRequest = new RestRequest(url.ToString(), Method.GET);
      // The authorization value is sent exactly as given, so it must already carry any scheme
      // prefix.
      restRequest.AddHeader(AUTHORIZATION, authorization);
      restRequest.AddHeader(ACCEPT, accept);
      return restClient.ExecuteAsync(restRequest);                                                                // Execute the GET request

    }
  }
}
