#!/usr/bin/python3
"""Stand-in for a MongoDB server: a small wire-protocol server on this machine's loopback.

mockupdb (Debian's python3-mockupdb) speaks the protocol; mongomock (python3-mongomock)
does the query work on data kept in memory. It answers the handshake, find, insert,
update and ok to any other command.

usage: /usr/bin/python3 stubs/mongo/mongod.py PORT DATABASE [DATA.json ...]
Each data file (an Extended JSON array) is loaded into DATABASE, in the collection named after it.
"""
import datetime, os, sys, threading
import mockupdb, mongomock
from bson import json_util
from bson.int64 import Int64

client = mongomock.MongoClient()


def handle(request):
    doc = request.doc
    name = request.command_name
    db = client[request.namespace.split('.')[0]]
    if name.lower() in ('ismaster', 'hello'):
        return request.replies(ismaster=True, isWritablePrimary=True, helloOk=True,
                               minWireVersion=0, maxWireVersion=21,
                               maxBsonObjectSize=16 * 1024 * 1024,
                               maxMessageSizeBytes=48000000, maxWriteBatchSize=100000,
                               connectionId=request.client_port,
                               logicalSessionTimeoutMinutes=30,
                               localTime=datetime.datetime.now(datetime.timezone.utc))
    if name == 'find':
        cursor = db[doc['find']].find(doc.get('filter', {}), doc.get('projection'))
        found = list(cursor.limit(abs(doc.get('limit', 0))))
        return request.replies(cursor={'id': Int64(0), 'ns': db.name + '.' + doc['find'],
                                       'firstBatch': found})
    if name == 'insert':
        db[doc['insert']].insert_many(doc['documents'])
        return request.replies(n=len(doc['documents']))
    if name == 'update':
        n = modified = 0
        for update in doc['updates']:
            write = db[doc['update']].update_many if update.get('multi') else db[doc['update']].update_one
            result = write(update['q'], update['u'], upsert=update.get('upsert', False))
            n += result.matched_count
            modified += result.modified_count
        return request.replies(n=n, nModified=modified)
    return request.ok()


if __name__ == '__main__':
    for path in sys.argv[3:]:
        with open(path) as data:
            client[sys.argv[2]][os.path.splitext(os.path.basename(path))[0]].insert_many(json_util.loads(data.read()))
    server = mockupdb.MockupDB(port=int(sys.argv[1]), request_timeout=int(1e6))
    server.autoresponds(handle)
    server.run()
    print('MongoDB stand-in listening on %s' % server.address_string, flush=True)
    threading.Event().wait()
