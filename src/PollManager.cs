using System;
using System.Collections.Generic;

namespace VelveMex.GameManagement
{
    /// <summary>
    /// Provides a mechanism to undergo a poll for user responses. 
    /// </summary>
    /// <remarks>
    ///	
    /// <para>
    /// The poll assumes there is a list of allowed responses and
    /// the goal of the poll is to determine one winner response.
    /// The winner response is the response with the highest number
    /// of occurences among the poll responses. If two or more 
    /// responses share the same maximum number of occurences,
    /// the winner response is the default response to the poll.
    /// This winner decision scheme is valid if
    /// at least one response has the maximum number of occurences. 
    /// Therefore a poll must always have at least one response
    /// among the list of possible responses.
    /// </para>
    /// 
    /// <para>
    /// The poll is undergone among a number of users (also named voters).
    /// The minimum number of responses that need to be received from voters
    /// before a winner response is decided must be specified when the 
    /// instance object is constructed. In addition, the default response 
    /// must be specified as well. The default response must be one
    /// the allowed responses.
    /// </para>
    /// </remarks>
    public class PollManager
    {
        /// <summary>
        /// Response codes a poll can use; the allowed set for a given poll comes from the
        /// constructor.
        /// </summary>
        public const int POLL_WAITRETURN = 0;
        public const int POLL_ALLOWANOTHER = 1;
        public const int POLL_WAITANOTHER = 2;
        public const int POLL_CLOSEMATCH = 3;
        public const int POLL_ALLOWABANDON = 4;
        public const int POLL_REFUSEABANDON = 5;
        public const int POLL_ALLOWSUSPENSION = 6;
        public const int POLL_REFUSESUSPENSION = 7;

        private Dictionary<int, int> pollResponses;
        private int defaultResponse;
        private int requiredResponses;
        private int receivedResponses;
        private List<Guid> voters = new List<Guid>();

        public int RequiredResponses
        {
            get
            {
                return requiredResponses;
            }
        }

        public int ReceivedResponses
        {
            get
            {
                return receivedResponses;
            }
        }

        /// <summary>
        /// Every allowed response starts at zero votes. Duplicate keys cannot occur because the
        /// source is a SortedList.
        /// </summary>
        public PollManager(SortedList<int, string> allowedResponses, 
            int defaultResponseCode, int requiredResponses)
        {
            pollResponses = new Dictionary<int, int>();
            foreach (KeyValuePair<int, string> pair in allowedResponses)
            {
                pollResponses.Add(pair.Key, 0);
            }

            defaultResponse = defaultResponseCode;
            this.requiredResponses = requiredResponses;
            receivedResponses = 0;
        }

        public void AddResponse(int responseCode)
        {
            // Every call is counted, but only the first requiredResponses calls add votes, and
            // codes outside the allowed set are counted without adding a vote.
            receivedResponses++;

            if (receivedResponses <= requiredResponses)
            {
                if (pollResponses.ContainsKey(responseCode))
                {
                    pollResponses[responseCode]++;
                }
            }
        }

        /// <summary>
        /// A voter's response counts once: a second response from the same voter is ignored.
        /// </summary>
        public void AddResponse(Guid voterId, int responseCode)
        {
            if (!voters.Contains(voterId))
            {
                voters.Add(voterId);
                AddResponse(responseCode);
            }
        }

        public bool IsCompleted()
        {
            // Lowering the required count with ChangeRequiredResponses can complete a poll
            // immediately.
            return receivedResponses >= requiredResponses;
        }

        /// <summary>
        /// Change the value of the required responses. 
        /// </summary>
        /// <param name="requiredResponses">The new value of the required responses.</param> 
        /// <remarks>
        /// <para>
        /// <p>
        /// This method changes the value of the required responses. One principal 
        /// use of this method come form the fact that a user can left a match
        /// in the middle of a polling process. If a user has left a match before
        /// answering to a poll, his/her response is no longer relevant therefore
        /// a poll that was requiring responses from a number of users, should
        /// no longer require responses form the user that has left the match. 
        /// This is to avoid deadlock situations where a poll waits infinitely
        /// for responses from other users.
        /// </p>
        /// </para>
        /// </remarks>
        public void ChangeRequiredResponses(int requiredResponses)
        {
            this.requiredResponses = requiredResponses;
        }

        public int GetWinnerResponseCode()
        {
            int responses = 0;

            return GetWinnerResponseCode(out responses);
        }

        public int GetWinnerResponseCode(out int responses)
        {
            // The sentinel -1 count lets the first entry always win. With no allowed responses the
            // result is key -1 with count -1.
            KeyValuePair<int, int> pollWinner = new KeyValuePair<int, int>(-1, -1);
            responses = 0;

            foreach (KeyValuePair<int, int> pair in pollResponses)
            {
                if (pair.Value > pollWinner.Value)
                {
                    pollWinner = new KeyValuePair<int, int>(pair.Key, pair.Value);
                }
                else if (pair.Value == pollWinner.Value)
                {
                    // On a tie the default response wins, whatever the dictionary order and even
                    // with fewer votes of its own. For example, with votes {1:2, 3:2} and default 3,
                    // the result is 3; with votes {0:1, 1:0, 3:1} and default 1, it is 1.
                    pollWinner = new KeyValuePair<int, int>(this.defaultResponse, pair.Value);
                }
            }
            
            responses = pollWinner.Value;

            return pollWinner.Key;
        }
    }
}
