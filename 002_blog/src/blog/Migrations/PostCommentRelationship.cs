/*
 * Changes no schema in either direction; applying it only records the migration in history.
 */
namespace Blog.Migrations
{
    using System.Data.Entity.Migrations;
    
    public partial class PostCommentRelationship : DbMigration
    {
        public override void Up()
        {
        }
        
        public override void Down()
        {
        }
    }
}
