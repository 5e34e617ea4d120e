/*
 * Event data for a poll, built in one of two shapes. One is a question with a sorted code-to-text
 * list of allowed responses; the other is an outcome carrying the winning response code and a
 * message.
 */
using System;
using System.Collections.Generic;
using VelveMex.CommunicationLayer;

namespace VelveMex.GameManagement
{
  public class PollEventArgs : EventArgs
  {
		private string question;
    private SortedList<int, string> allowedResponses;
    private int winnerResponseCode;
    private string responseMessage;
    
		public string Question
		{
			get { return question; }
		}

    public SortedList<int, string> AllowedResponses
    {
      get { return allowedResponses; }
    }

    public int WinnerResponseCode
    {
      get { return winnerResponseCode; }
    }

    public string ResponseMessage
    {
      get { return responseMessage; }
    }

    public PollEventArgs(string question)
    {
			this.allowedResponses = new SortedList<int,string>();
			this.question = question;
			// A question-only poll keeps -1 as its winner code and an empty response message.
			this.winnerResponseCode = -1;
      this.responseMessage = string.Empty;
    }

    public PollEventArgs(int winnerResponseCode, string responseMessage)
    {
      this.allowedResponses = new SortedList<int, string>();
      this.question = string.Empty;
      this.winnerResponseCode = winnerResponseCode;
      this.responseMessage = responseMessage;
    }

		public void AddAllowedResponse(int code, string response)
		{
			// SortedList.Add throws ArgumentException for a code already present, so each response
			// code can be added only once.
			this.allowedResponses.Add(code, response);
		}

		public void ClearAllowedResponses()
		{
			this.allowedResponses.Clear();
		}
  }
}
