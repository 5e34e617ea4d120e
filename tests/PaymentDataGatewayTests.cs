/*
 * Checks PaymentDataGateway against the payment table and the userpayments table that links each
 * payment to a user. Each test creates a payment for a fresh user. It then reads both tables with
 * raw SQL to see which rows a create, update or delete leaves behind.
 */
using System;
using VelveMex.GameManagement.Gateways;
using Xunit;

namespace VelveMex.GameManagement.Tests
{
	public class PaymentDataGatewayTests
	{
		/// <summary>
		/// A whole-second value, so the formatted PaymentDate string compares exactly.
		/// </summary>
		private static readonly DateTime date = new DateTime(2011, 2, 3, 10, 0, 0);

		private static int Count(string sql, int id)
		{
			// Convert.ToInt32 takes the COUNT result whatever numeric type the driver returns.
			return Convert.ToInt32(Db.Scalar(sql, "?id", id));
		}

		private static int Links(int paymentID)
		{
			return Count("SELECT COUNT(*) FROM userpayments WHERE PaymentID = ?id", paymentID);
		}

		private static int Payments(int paymentID)
		{
			return Count("SELECT COUNT(*) FROM payment WHERE PaymentID = ?id", paymentID);
		}

		[Fact]
		public void CreatedPaymentIsLinkedToItsUser()
		{
			string u = Db.NewName("pay");
			int userId = Db.AddUser(u);

			int paymentID = new PaymentDataGateway(Db.ConnectionString).CreatePayment(u, date, 12.5f, 3);

			// Date, amount and type are joined with '|'. 12.5 is exact in a float, so it prints as
			// 12.5, and 20f later prints as 20.
			Assert.Equal("2011-02-03 10:00:00|12.5|3", Convert.ToString(Db.Scalar("SELECT CONCAT(DATE_FORMAT(PaymentDate, '%Y-%m-%d %T'), '|', Amount, '|', SubscriptionType) FROM payment WHERE PaymentID = ?id", "?id", paymentID)));
			Assert.Equal(userId, Convert.ToInt32(Db.Scalar("SELECT UserId FROM userpayments WHERE PaymentID = ?id", "?id", paymentID)));
		}

		[Fact]
		public void UpdatedPaymentKeepsItsLink()
		{
			string u = Db.NewName("pay");
			Db.AddUser(u);
			PaymentDataGateway gw = new PaymentDataGateway(Db.ConnectionString);
			int paymentID = gw.CreatePayment(u, date, 12.5f, 3);

			gw.UpdatePayment(paymentID, date.AddDays(1), 20f, 4);

			Assert.Equal("2011-02-04 10:00:00|20|4", Convert.ToString(Db.Scalar("SELECT CONCAT(DATE_FORMAT(PaymentDate, '%Y-%m-%d %T'), '|', Amount, '|', SubscriptionType) FROM payment WHERE PaymentID = ?id", "?id", paymentID)));
			Assert.Equal(1, Links(paymentID));
		}

		[Fact]
		public void DeletedPaymentTakesItsLinkAlong()
		{
			string u = Db.NewName("pay");
			Db.AddUser(u);
			PaymentDataGateway gw = new PaymentDataGateway(Db.ConnectionString);
			int paymentID = gw.CreatePayment(u, date, 12.5f, 3);

			// DeletePayment removes both rows, while DeletePaymentEntry in the next test removes
			// only the link.
			gw.DeletePayment(u, paymentID);

			Assert.Equal(0, Payments(paymentID));
			Assert.Equal(0, Links(paymentID));
		}

		[Fact]
		public void DeletedLinkLeavesPayment()
		{
			string u = Db.NewName("pay");
			Db.AddUser(u);
			PaymentDataGateway gw = new PaymentDataGateway(Db.ConnectionString);
			int paymentID = gw.CreatePayment(u, date, 12.5f, 3);

			gw.DeletePaymentEntry(u, paymentID);

			Assert.Equal(1, Payments(paymentID));
			Assert.Equal(0, Links(paymentID));
		}
	}
}
