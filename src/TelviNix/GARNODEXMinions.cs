/*
 * Groups the chunks of one chunked call and runs them. GARNODEXMinion wraps one chunk. It refuses
 * a call that lacks the RequestChunk hint, has DbgForceClient set or has no chunk number, and it
 * keeps deep copies of the responses added to it. Minions holds the chunks of one request under an
 * ID from DoWork.GenerateCausalityId and closes once a chunk carries LastChunk. It needs
 * AddConnectionAndStateInfo to run before Mobilize, which hands only the first chunk to
 * DoWork.DoWorkWork. MinionManager finds groups by that ID in Init.ListOfMinionGroups.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using GARNODEXData;
using TalvaRel;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using System.Threading;
using System.Threading.Tasks;

namespace TelviNix
{
    public class GARNODEXMinion
    {
        /// <summary>
        /// The chunk call this minion stands for. It is set once, after every constructor check
        /// passes, so a built minion never has it null.
        /// </summary>
        internal readonly CallGARNODEX_S AggregatedCall;                                      
        internal List<CallGARNODEX_R> AggregatedResponses = new();
        /// <summary>
        /// Checks run in this order: null, then the hint flags through IsMinionRequest (which also
        /// throws on LastChunk without RequestChunk), then DbgForceClient, then ChunkNumber. A
        /// chunk number of 0 passes here and is rejected only later, by IsFirstChunk or
        /// IsLastChunk.
        /// </summary>
        public GARNODEXMinion(CallGARNODEX_S call)
        {
            if (call == null)
            {
                throw new ArgumentNullException(nameof(call), "Call structure cannot be null");
            }

            if (!IsMinionRequest(call))
            {
                throw new ArgumentException("Call not a valid minion call");
            }

            if (call.DbgForceClient != null)
            {
                throw new ArgumentNullException(nameof(call), "Cant force a specific client when asking for minion functionality");
            }

            if (call.ChunkNumber == null)
            {
                throw new ArgumentNullException(nameof(call), "Minion requests must have a chunk number assocated");
            }

            AggregatedCall = call;
        }

        public static void AddChunk(CallGARNODEX_S chunk)
        {
        }

        /// <summary>
        /// Returns true exactly when RequestChunk is set. Example: no chunk flags gives false, both
        /// flags give true, and LastChunk alone throws.
        /// </summary>
        public static bool IsMinionRequest(CallGARNODEX_S call)
        {
            if (call == null)
            {
                throw new ArgumentNullException(nameof(call), "Call structure cannot be null");
            }

            if (  call.Hints.HasFlag(ExecutionHints.LastChunk) && 
                !call.Hints.HasFlag(ExecutionHints.RequestChunk)   )
            {
                throw new ArgumentNullException(nameof(call), "LastChunk flag without RequestChunk flag invalid state");
            }

            return call.Hints.HasFlag(ExecutionHints.RequestChunk);
        }

        /// <summary>
        /// True only for RequestChunk with chunk number 1. Example: RequestChunk with chunk 0
        /// throws and with chunk 2 returns false. A null chunk number equals neither 1 nor 0, so it
        /// returns false. Without RequestChunk the result is false whatever the number.
        /// </summary>
        public static bool IsFirstChunk(CallGARNODEX_S call)
        {
            if (call == null)
            {
                throw new ArgumentNullException(nameof(call), "Call structure cannot be null");
            }

            if (call.Hints.HasFlag(ExecutionHints.RequestChunk) && call.ChunkNumber == 1)
            {
                return true;
            }

            if (call.Hints.HasFlag(ExecutionHints.RequestChunk) && call.ChunkNumber == 0)
            {
                throw new ArgumentNullException(nameof(call), "Chunk number not set");
            }
            
            return false;
        }

        /// <summary>
        /// Decided by the LastChunk flag alone, not by the chunk number. Example:
        /// RequestChunk|LastChunk with chunk 3 returns true, while RequestChunk with chunk 0 throws
        /// before the flag is looked at.
        /// </summary>
        public static bool IsLastChunk(CallGARNODEX_S call)
        {
            if (call == null)
            {
                throw new ArgumentNullException(nameof(call), "Call structure cannot be null");
            }

            if (call.Hints.HasFlag(ExecutionHints.RequestChunk) && call.ChunkNumber == 0)
            {
                throw new ArgumentNullException(nameof(call), "Chunk number not set");
            }

            if (call.Hints.HasFlag(ExecutionHints.LastChunk))
            {
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Stores the result of DeepCopy rather than the object passed in. It throws on null and
        /// otherwise returns true.
        /// </summary>
        public bool AddResponse(CallGARNODEX_R response)
        {
            if (response == null)
            {
                throw new ArgumentNullException(nameof(response), "Response structure cannot be null");
            }
            CallGARNODEX_R responseCopy = response.DeepCopy();

            AggregatedResponses.Add(responseCopy);
            return true;
        }
    }

    public class Minions
    {
        public string MinionsUniqueID { get; private set; }
        public List<GARNODEXMinion> MinionList { get; private set; }

        private DateTime CreatedTime { get; set; } = DateTime.Now;
        /// <summary>
        /// Set once a minion with LastChunk joins. After that AddMinion throws.
        /// </summary>
        private bool     EndOfChunksSeen { get; set; }
        /// <summary>
        /// Chunk number of the first minion, taken when the group is built.
        /// </summary>
        private int      ChunkNumber { get; set; }
        private HttpRequest req { get; set; }
        private ILogger log { get; set; }
        private CancellationToken cancellationToken { get; set; }

        /// <summary>
        /// A first minion flagged LastChunk closes the group at once, so a one-chunk request
        /// accepts no further AddMinion calls.
        /// </summary>
        public Minions(GARNODEXMinion garnoDexFirstMinion)
        {
            ArgumentNullException.ThrowIfNull(garnoDexFirstMinion, nameof(garnoDexFirstMinion));
            if (garnoDexFirstMinion.AggregatedCall.ChunkNumber == null)
            {
                throw new ArgumentNullException("ChunkNumber", "Chunk number cannot be null");
            }

            MinionsUniqueID   = GenerateMinionsUniqueID();
            MinionList        = new List<GARNODEXMinion>();
            MinionList.Add(garnoDexFirstMinion);  
            EndOfChunksSeen   = (garnoDexFirstMinion.AggregatedCall.Hints.HasFlag(ExecutionHints.LastChunk));
            ChunkNumber =  garnoDexFirstMinion.AggregatedCall.ChunkNumber.Value;
        }
        public GARNODEXMinion GetFirstMinion()
        {
            return MinionList[0];
        }
        private static string GenerateMinionsUniqueID()
        {
            return DoWork.GenerateCausalityId();
        }
        /// <summary>
        /// The closed check comes before the add, so the chunk carrying LastChunk is itself stored
        /// and only later calls throw. Chunk numbers are not compared, so repeats and gaps are
        /// stored as given.
        /// </summary>
        public void AddMinion(GARNODEXMinion minion)
        {
            if (minion == null)
            {
                throw new ArgumentNullException(nameof(minion), "Minion cannot be null");
            }

            if (minion.AggregatedCall  == null)
            {
                throw new ArgumentNullException(nameof(minion.AggregatedCall ), "Call structure cannot be null");
            }

            if (EndOfChunksSeen)
            { 
                throw new ArgumentNullException(nameof(minion.AggregatedCall ), "Cant add additional chunks after Last Chunk");
            }


            MinionList.Add(minion);
            if (GARNODEXMinion.IsLastChunk(minion.AggregatedCall))
            {
                EndOfChunksSeen = true;
            }

        }
 
        /// <summary>
        /// Must run before Mobilize, which passes these three values on. reqIn is required, while
        /// logIn may be null.
        /// </summary>
        public void AddConnectionAndStateInfo(HttpRequest reqIn, ILogger logIn, CancellationToken cancellationTokenIn)
        {
            if (reqIn == null)
            {
                throw new ArgumentNullException("Invalid Paramter");
            }

            req = reqIn;
            log = logIn;
            cancellationToken = cancellationTokenIn;
        }

        /// <summary>
        /// The given ID is compared with this group's own ID, so either every minion passes that
        /// test or none does. The result is the first minion with the given chunk number, or null.
        /// </summary>
        public GARNODEXMinion FindMinion(string minionUniqueID, int chunkNumber)
        {
            return MinionList.FirstOrDefault(m => MinionsUniqueID == minionUniqueID &&  m.AggregatedCall.ChunkNumber == chunkNumber);
        }

        /// <summary>
        /// Only the first minion is sent to DoWork.DoWorkWork, and the outcome is only written to
        /// the console. An OK result prints a line only when its value is the not-accepting
        /// message. Any other ObjectResult prints its status code and value, and a result of
        /// another type prints its type name.
        /// </summary>
        public async Task Mobilize()
        {
            IActionResult myresp = await DoWork.DoWorkWork(GetFirstMinion(), req, log, cancellationToken);
            if (myresp is OkObjectResult okObjectResult)
            {
                if (okObjectResult.Value is string value && value == "Not accepting requests at this time")
                {
                    Console.WriteLine("Service is currently not accepting requests.");
                }
            }
            else if (myresp is ObjectResult objectResult)
            {
                Console.WriteLine($"Error: StatusCode={objectResult.StatusCode}, Value={objectResult.Value}");
            }
            else if (myresp is BadRequestObjectResult badRequest)
            {
                Console.WriteLine("Bad request: " + badRequest.Value?.ToString());
            }
            else
            {
                Console.WriteLine("Unhandled result type: " + myresp.GetType().Name);
            }
        }
    }

    public class MinionManager
    {
        /// <summary>
        /// Throws on a null, empty or whitespace ID. Returns null when no group has the ID, and the
        /// first match if several do.
        /// </summary>
        public static Minions FindMinionsByID(string minionsUniqueID) 
        {
            if (string.IsNullOrWhiteSpace(minionsUniqueID)) 
            {
                throw new ArgumentNullException("minionsUniqueID", "MinionUniqueID cannot be null or empty");
            }
            return Init.ListOfMinionGroups.FirstOrDefault(minion => minion.MinionsUniqueID == minionsUniqueID);
        }

        /// <summary>
        /// Unlike FindMinionsByID, a missing group raises InvalidOperationException instead of
        /// returning null.
        /// </summary>
        public static GARNODEXMinion GetFirstMinion(string minionsUniqueID) 
        {
            Minions myMinions = FindMinionsByID(minionsUniqueID);
            if (myMinions != null)     
            { 
                return myMinions.GetFirstMinion();
            }
            throw new InvalidOperationException($"Minions group not found for ID: {minionsUniqueID}");
        }
 
    }
}
