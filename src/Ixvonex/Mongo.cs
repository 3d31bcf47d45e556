/*
 * On Awake, opens a MongoDB client with connectionString and keeps the databaseName database in
 * the public db field.
 */
using MongoDB.Driver;
using UnityEngine;

public class Mongo : MonoBehaviour
{
    public string connectionString;
    public string databaseName;
    public IMongoDatabase db;

    private void Awake()
    {
        db = new MongoClient(connectionString).GetDatabase(databaseName);
    }
}
