-- the tables come with the first script (db/); this one checks they are there
SELECT count(*) FROM s_scheduledconf
