/*
 * Applies an immediate change posted by a client to its machine record. The JSON body is read as a
 * cImmediateChange_S and the machine is looked up by UniqueIndx. If found, the data layer applies
 * the change and the status becomes OK; otherwise it is Not found. The reply echoes the client's
 * timestamp alongside the server's UTC time. It always goes back as a 200 response, even when an
 * exception replaces it with the bare message.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Azure.Functions.Worker;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Microsoft.Azure.Functions.Worker.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Net.WebSockets;
using GARNODEXData;

namespace TelviNix
{
                public static class ImmediateChange
                {
                    // Azure function for clients to post their simple data form time to time
                    [Function("ImmediateChange")]
                    public static async Task<IActionResult> Run(
            [HttpTrigger(AuthorizationLevel.Function, "get", "post", Route = null)] HttpRequest req, ILogger log)
                    {
                        cImmediateChange_R resp = new cImmediateChange_R();
                        string result;
                        // Starts as Error, but a failure returns only the exception message, never
                        // this object.
                        resp.ReqStatus = "Error";
                        // Declared outside the try so the finally block can close any data layer
                        // that was created.
                        GARNODEXDataLayer MYCS = null;
                        try
                        {
                            var bodyString = await new StreamReader(req.Body).ReadToEndAsync();
                            var body = JsonConvert.DeserializeObject<cImmediateChange_S>(bodyString);

                    MYCS = new GARNODEXDataLayer();

                    cRegistration_S machine = MYCS.FindMachineByIndx(body.UniqueIndx, true);
                    if (machine != null)
                    {
                        // Reconnects if the lookup left the data layer disconnected, before the
                        // change is applied.
                        if (!MYCS.Connected())
                            MYCS.Connect();
                        MYCS.ImmediateMachineChange(body);
                        resp.ReqStatus = "OK";
                    }
                    else
                        resp.ReqStatus = "Not found";

                    // The client's timestamp is echoed back next to the server's UTC time.
                    resp.ClientTimeStamp = body.ClientTimeStamp;
                    resp.ServerTimeStamp = DateTime.UtcNow;
                            result = JsonConvert.SerializeObject(resp);
                        }
                        catch (System.Data.SqlClient.SqlException e)
                        {
                            result = e.Message;
                        }
                        catch (Exception e)
                        {
                            result = e.Message;
                        }
                        finally
                        {
                            MYCS?.Close();
                        }
                        return new OkObjectResult(result);
                    }

                }
            }
