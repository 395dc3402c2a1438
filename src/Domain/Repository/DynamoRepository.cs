/*
 * Gives the rest of the service blocking access to the uplinks table: a paged scan that reads
 * every item, an update that flags one uplink as read, and a delete. The update and the delete
 * find their item through the same two-part string key built by GetKey. Each call waits on the
 * async client before it returns.
 */
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.DocumentModel;
using Amazon.DynamoDBv2.Model;
using System.Collections.Generic;

namespace CloudantService.Domain.Repository
{
    /// <summary>
    /// Reads and updates the collar uplinks of the "Uplinks" table, keyed by "EUI" and "ts".
    /// Region, credentials and endpoint come from the standard AWS environment variables.
    /// </summary>
    public class DynamoRepository
    {
        private const string TableName = "Uplinks";

        private AmazonDynamoDBClient client = new AmazonDynamoDBClient();

        /// <summary>
        /// Scans the whole table, page after page.
        /// </summary>
        public List<Document> GetAllDocs()
        {
            List<Document> docs = new List<Document>();
            // A null start key makes the first scan begin at the start of the table.
            Dictionary<string, AttributeValue> lastKey = null;

            do
            {
                ScanRequest request = new ScanRequest() { TableName = TableName, ExclusiveStartKey = lastKey };
                ScanResponse response = client.ScanAsync(request).GetAwaiter().GetResult();

                // A page without items adds nothing and still lets the loop check for a next page.
                foreach (Dictionary<string, AttributeValue> item in response.Items ?? new List<Dictionary<string, AttributeValue>>())
                {
                    docs.Add(Document.FromAttributeMap(item));
                }

                // A null or empty key means the last page was read; otherwise the next scan
                // resumes after it, so a table spread over three pages takes three passes.
                lastKey = response.LastEvaluatedKey;
            }
            while (lastKey != null && lastKey.Count > 0);

            return docs;
        }

        /// <summary>
        /// Marks the uplink read inside its payload, so the item's last top-level value stays "ts".
        /// </summary>
        public void UpdateDocumentInDatabase(string eui, string ts)
        {
            // The # placeholders stand for the attribute names in the path, and the maps payload,
            // state and reported must already exist in the item for the nested SET to succeed.
            UpdateItemRequest request = new UpdateItemRequest()
            {
                TableName = TableName,
                Key = GetKey(eui, ts),
                UpdateExpression = "SET #payload.#state.#reported.#readed = :readed",
                ExpressionAttributeNames = new Dictionary<string, string>()
                {
                    { "#payload", "payload" },
                    { "#state", "state" },
                    { "#reported", "reported" },
                    { "#readed", "readed" }
                },
                ExpressionAttributeValues = new Dictionary<string, AttributeValue>()
                {
                    { ":readed", new AttributeValue() { BOOL = true } }
                }
            };

            client.UpdateItemAsync(request).GetAwaiter().GetResult();
        }

        public void DeleteItemDocumentInDatabase(string eui, string ts)
        {
            // Deleting a key that has no item still succeeds.
            client.DeleteItemAsync(new DeleteItemRequest() { TableName = TableName, Key = GetKey(eui, ts) }).GetAwaiter().GetResult();
        }

        private Dictionary<string, AttributeValue> GetKey(string eui, string ts)
        {
            // Both key parts are sent as strings, so a numeric ts must be passed as its text.
            return new Dictionary<string, AttributeValue>()
            {
                { "EUI", new AttributeValue() { S = eui } },
                { "ts", new AttributeValue() { S = ts } }
            };
        }
    }
}
