-- One employee for the example, with two departments, checked out.
INSERT INTO Misadex_eReg_Departments (DeptID, Department) VALUES (10, 'Sales'), (20, 'Support');
INSERT INTO Misadex_Users (UID, UserID, FirstName, LastName, NickName, WindowsUser) VALUES (7, 'AB', 'Anna', 'Berg', 'Annie', 'CORP\ab');
INSERT INTO Misadex_eReg_UserState (UID, DeptID, Activity) VALUES (7, 10, 0);
INSERT INTO Misadex_eReg_UserDept (UID, DeptID) VALUES (7, 10), (7, 20);
INSERT INTO EW$Sælger (Kode, Mobiltlf) VALUES ('AB', '5551234');
