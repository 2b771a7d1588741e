/*
 * Builds the RestaurantData codec with two plain fields, foodSubtotal and beverageSubtotal.
 * RequestMessageCodec nests it as restaurantData.
 */
namespace Synolix.Codec.Standard
{
	public static class RestaurantDataCodec
	{
		public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.RestaurantData> Instance;

		static RestaurantDataCodec()
		{
			var v = new StandardStructCodec<Freeway.Clients.SoapWebReference.RestaurantData>();
			Instance = v;

			// fields
			v.AddField("foodSubtotal", "foodSubtotal");
			v.AddField("beverageSubtotal", "beverageSubtotal");
		}
	}
}
