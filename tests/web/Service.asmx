<%@ WebService Language="C#" Class="OrderService" %>
using System;
using System.Web.Services;
using PRINODOR.ExceptionManagement;

public class OrderService : WebService
{
	[WebMethod]
	public int Order(int quantity)
	{
		try
		{
			Ems.Validate(quantity > 0, "Quantity {0} must be positive", quantity);
			if (quantity > 100) throw new InvalidOperationException("Stock is too low");
			return quantity;
		}
		catch (Exception ex)
		{
			throw Ems.HandleException(ex, HandleAction.WebMethod, Ems.AsParams(quantity));
		}
	}
}
