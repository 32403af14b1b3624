-- the tables come with the first script (db/); this one checks they are there
SELECT count(*) FROM myphone_callhistory_v14
