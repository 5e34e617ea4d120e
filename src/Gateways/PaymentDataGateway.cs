/*
 * Stores payment rows in MySQL and links each one to a membership user through a second table.
 * CreatePayment inserts the payment and reads back its new id with LAST_INSERT_ID on the same
 * connection. It then calls AddPayment, which writes the user link on a separate connection.
 * DeletePayment removes the payment row first and then calls DeletePaymentEntry to remove the
 * link. Every method opens its own connection from the stored string and closes it in a finally
 * block. The paired writes run on separate connections with no transaction, so if the second write
 * throws, the first one stays.
 */
using System;
using System.Configuration.Provider;
using System.Web.Security;
using MySql.Data.MySqlClient;

namespace VelveMex.GameManagement.Gateways
{
	/// <summary>
	/// Summary description for PaymentDataGateway.
	/// </summary>
	public class PaymentDataGateway
	{
		#region Private variables
		private string connectionString;

		/// <summary>
		/// Table names are joined into the SQL text, while all values are passed as ?-prefixed
		/// parameters.
		/// </summary>
		private static readonly string Payment_TableName = "payment";
		private static readonly string UserPayment_TableName = "userpayments";
		#endregion

		#region Constructor & destructor
		public PaymentDataGateway(string connectionString)
		{
			this.connectionString = connectionString;
		}
		#endregion

		public int CreatePayment(string username, DateTime paymentDate, float amount, int subscriptionType)
		{
			int paymentID = 0;

			MySqlConnection myConnection = new MySqlConnection(connectionString);
			MySqlCommand myCommand = new MySqlCommand("INSERT INTO " + Payment_TableName + " (PaymentDate, Amount, SubscriptionType) VALUES (?PaymentDate, ?Amount, ?SubscriptionType)", myConnection);

            myCommand.Parameters.Add("?PaymentDate", MySqlDbType.DateTime).Value = paymentDate;
            myCommand.Parameters.Add("?Amount", MySqlDbType.Float).Value = amount;
            myCommand.Parameters.Add("?SubscriptionType", MySqlDbType.Int32).Value = subscriptionType;

			try
			{
				myConnection.Open();

				int rowsAffected = myCommand.ExecuteNonQuery();

				// ExecuteNonQuery returns the affected row count, and only a negative count raises
				// an error here, so zero rows passes.
				if (rowsAffected < 0)
					throw new ProviderException("Non è possibile inserire il pagamento");

				// hand back the identity column
				myCommand.CommandText = "SELECT LAST_INSERT_ID()";
				// The insert's parameters are cleared so that the same command object can run the
				// scalar query with no parameters.
				myCommand.Parameters.Clear();
				// LAST_INSERT_ID is tracked per connection, so it must run on myConnection before
				// the connection closes to return the id generated by the insert above.
				paymentID = Convert.ToInt32(myCommand.ExecuteScalar());

				if (paymentID < 0)
					throw new ProviderException("Impossibile restituire l'id del pagamento");

				// The user link is written only after the payment id is known. If this call
				// throws, the payment row is already stored.
				AddPayment(username, paymentID);					
			}
			catch(MySqlException e)
			{
				throw e;
			}
			finally
			{
				myConnection.Close();
			}

			return paymentID;
		}

		/// <summary>
		/// Overwrites the date, amount and subscription type of the row matching paymentID. An
		/// unknown id updates zero rows and raises no error.
		/// </summary>
		public void UpdatePayment(int paymentID, DateTime paymentDate, float amount, int subscriptionType)
		{
			MySqlConnection myConnection = new MySqlConnection(connectionString);
			MySqlCommand myCommand = new MySqlCommand("UPDATE " + Payment_TableName + " SET PaymentDate = ?PaymentDate, Amount = ?Amount, SubscriptionType = ?SubscriptionType WHERE PaymentID = ?PaymentID", myConnection);

			myCommand.Parameters.Add("?PaymentDate", MySqlDbType.DateTime).Value = paymentDate;
			myCommand.Parameters.Add("?Amount", MySqlDbType.Float).Value = amount;
			myCommand.Parameters.Add("?SubscriptionType", MySqlDbType.Int32).Value = subscriptionType;
			myCommand.Parameters.Add("?PaymentID", MySqlDbType.Int32).Value = paymentID;

			try
			{
				myConnection.Open();

				int rowsAffected = myCommand.ExecuteNonQuery();

				if (rowsAffected < 0)
					throw new ProviderException("Non è possibile aggiornare il pagamento");				
			}
			catch(MySqlException e)
			{
				throw e;
			}
			finally
			{
				myConnection.Close();
			}
		}

		private void AddPayment(string username, int paymentID)
		{
			// Gets the membership user to read its ProviderUserKey, which is stored as an Int32
			// UserId.
			MembershipUser userData = Membership.GetUser(username);

			MySqlConnection myConnection = new MySqlConnection(connectionString);
			MySqlCommand myCommand = new MySqlCommand("INSERT INTO " + UserPayment_TableName + " (UserId, PaymentID) VALUES (?UserId, ?PaymentID)", myConnection);

			myCommand.Parameters.Add("?UserId", MySqlDbType.Int32).Value = userData.ProviderUserKey;
			myCommand.Parameters.Add("?PaymentID", MySqlDbType.Int32).Value = paymentID;

			try
			{
				myConnection.Open();
		
				int rowsAffected = myCommand.ExecuteNonQuery();

				if (rowsAffected < 0)
					throw new ProviderException("Non è possibile aggiungere il pagamento per l'utente");				
			}
			catch(MySqlException e)
			{
				throw e;
			}
			finally
			{
				myConnection.Close();
			}
		}

		/// <summary>
		/// username is used only by DeletePaymentEntry to find the link row.
		/// </summary>
		public void DeletePayment(string username, int paymentID)
		{
			MySqlConnection myConnection = new MySqlConnection(connectionString);
			MySqlCommand myCommand = new MySqlCommand("DELETE FROM " + Payment_TableName + " WHERE PaymentID = ?PaymentID", myConnection);

			myCommand.Parameters.Add("?PaymentID", MySqlDbType.Int32).Value = paymentID;

			try
			{
				myConnection.Open();

				int rowsAffected = myCommand.ExecuteNonQuery();

				if (rowsAffected < 0)
					throw new ProviderException("Non è possibile cancellare il pagamento");

				// The link row is deleted only after the payment delete has run, and it uses its
				// own connection.
				DeletePaymentEntry(username, paymentID);
			}
			catch(MySqlException e)
			{
				throw e;
			}
			finally
			{
				myConnection.Close();
			}
		}

		public void DeletePaymentEntry(string username, int paymentID)
		{
			MembershipUser userData = Membership.GetUser(username);

			MySqlConnection myConnection = new MySqlConnection(connectionString);
			// The delete matches both PaymentID and the user's key, so only that user's link is
			// removed.
			MySqlCommand myCommand = new MySqlCommand("DELETE FROM " + UserPayment_TableName + " WHERE PaymentID = ?PaymentID AND UserId = ?UserId", myConnection);

			myCommand.Parameters.Add("?PaymentID", MySqlDbType.Int32).Value = paymentID;
			myCommand.Parameters.Add("?UserId", MySqlDbType.Int32).Value = userData.ProviderUserKey;

			try
			{
				myConnection.Open();
		
				int rowsAffected = myCommand.ExecuteNonQuery();

				if (rowsAffected < 0)
					throw new ProviderException("Non è possibile cancellare il pagamento");				
			}
			catch(MySqlException e)
			{
				throw e;
			}
			finally
			{
				myConnection.Close();
			}
		}
	}
}
