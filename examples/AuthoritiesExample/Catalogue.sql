INSERT INTO AuthorityGroups (CategoryName) VALUES ('Orders'), ('Reports');

INSERT INTO Authorities (AuthorityGroupId, Authority, [Description]) VALUES
    (1, 'Create orders', 'Enter new customer orders'),
    (1, 'Cancel orders', 'Cancel open customer orders'),
    (2, 'View reports', 'Read the sales reports');
